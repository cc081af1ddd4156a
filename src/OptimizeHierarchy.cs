using UnityEngine;

/// <summary>
/// Nobody likes empty game objects.
/// If you have an empty game object with this component, its children will be moved to the root and this component removed.
/// You can add this component in editor, it will be stripped at runtime
/// </summary>
[DisallowMultipleComponent]
public class OptimizeHierarchy : MonoBehaviour
{
    private void Awake()
    {
        // Do this on the next frame so all other components on this game object work first.
        PerFrameManager.Run(() =>
            {
                if (this && gameObject)
                {
                    // Runs childCount times and always takes child 0, because each detach shifts
                    // the rest down. For example, 3 children take 3 passes.
                    for (int i = transform.childCount - 1; i >= 0; i--)
                    {
                        transform.GetChild(0).parent = null;
                    }
                    // Only the component is removed. The now-empty object stays.
                    Destroy(this);
                }
            });
    }
}
