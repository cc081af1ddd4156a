using UnityEngine;

/// <summary>
/// This randomizes the animation cycle, so they won't all animate once.
/// </summary>
public class AnimationRandomCycleOffset : MonoBehaviour
{
    [SerializeField]
    private string cycleOffsetName = "CycleOffset";
    [SerializeField]
    private Animator animator;
    
    private void Start()
    {
        // A random offset of 0 to 1 spreads animation phase across otherwise identical animators.
        this.animator.SetFloat(this.cycleOffsetName, Random.Range(0.0f, 1.0f));
    }
}
