/*
 * Disables chosen animation targeters while its RagdollPart is held: the first grab stops and
 * locks each one, and the last release unlocks and restarts them. The handlers are subscribed in
 * Awake, and nothing is subscribed if the object has no RagdollPart.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class RagdollGrabDisable : MonoBehaviour
{
    [SerializeField]
    private RagdollAnimTarget[] disableOnGrab;

    RagdollPart ragdollPart;

    void Awake()
    {
        ragdollPart = GetComponent<RagdollPart>();
        if (ragdollPart)
        {
            ragdollPart.onFirstGrabbed += OnFirstGrab;
            ragdollPart.onLastReleased += OnLastRelease;
        }
    }

    /// <summary>
    /// Locks with this component as the owner, matching the UnlockTarget in OnLastRelease; a null
    /// array or destroyed entries are skipped.
    /// </summary>
    protected void OnFirstGrab(RagdollPart ragdollPart, PlayerCharacter playerGrabbing)
    {
        if (disableOnGrab != null)
        {
            foreach (var targeter in disableOnGrab)
            {
                if (targeter)
                {
                    targeter.StopTargeting();
                    targeter.LockTarget(this);
                }
            }
        }
    }

    protected void OnLastRelease(RagdollPart ragdollPart, PlayerCharacter playerGrabbing)
    {
        if (disableOnGrab != null)
        {
            foreach (var targeter in disableOnGrab)
            {
                if (targeter)
                {
                    // Unlocks before restarting, the reverse of the stop-then-lock order in
                    // OnFirstGrab.
                    targeter.UnlockTarget(this);
                    targeter.StartTargeting();
                }
            }
        }
    }
}
