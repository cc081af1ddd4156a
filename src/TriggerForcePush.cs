/// <summary>
/// On every physics step that a body's collider stays inside this trigger, pushes the body along
/// this object's forward axis with the configured force and mode, and optionally ragdolls any
/// RagdollController above the collider.
/// </summary>
public class TriggerForcePush : UnityEngine.MonoBehaviour
{
    [UnityEngine.SerializeField]
    private float force = 10.0f;
    [UnityEngine.SerializeField]
    private UnityEngine.ForceMode forceMode;
    [UnityEngine.SerializeField]
    private bool bRagdollPlayer = true;

    private void OnTriggerStay(UnityEngine.Collider other)
    {
        if (other.attachedRigidbody)
        {
            other.attachedRigidbody.AddForce(transform.forward * force, forceMode);

            if (bRagdollPlayer)
            {
                RagdollController ragdollController = other.GetComponentInParent<RagdollController>();
                if (ragdollController)
                {
                    ragdollController.Ragdoll();
                }
            }
        }
    }
}
