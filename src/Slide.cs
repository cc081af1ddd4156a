/*
 * Ragdolls any player whose body part enters the slide's trigger. It goes from the hit collider's
 * PlayerBody to its character and then to the ragdoll controller. The listener is added in Start
 * and has no server check, so it runs on each peer where the trigger fires.
 */
using UnityEngine;

public class Slide : MonoBehaviour
{
    [UnityEngine.SerializeField]
    private ColliderTriggerEvent colliderTrigger;

    // Start is called before the first frame update
    private void Start()
    {
        if (colliderTrigger != null)
        {
            colliderTrigger.onTriggerEnter.AddListener(OnSlideTriggerEnter);
        }
    }

    private void OnSlideTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        PlayerBody playerBody = collider.GetComponentElseParent<PlayerBody>();

        if (playerBody)
        {
            PlayerCharacter playerCharacter = playerBody.GetPlayerCharacter();

            if (playerCharacter)
            {
                RagdollController ragdollController = playerCharacter.GetRagdollController();

                if (ragdollController)
                {
                    ragdollController.Ragdoll();
                }
            }
        }
    }
}
