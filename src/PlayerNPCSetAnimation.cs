/*
 * Applies one animation, chosen in the inspector, to the PlayerNPCController on the same object,
 * once at Start.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerNPCSetAnimation : MonoBehaviour
{
    [SerializeField] private NPCAnimation animation;

    private void Start()
    {
        PlayerNPCController controller = GetComponent<PlayerNPCController>();
        controller.SetAnimation(animation);
    }
}
