/*
 * Runs a clothing scan at a secret door. When a player becomes driver of the linked enter/exit
 * interact on the server, it checks whether they wear the allowed clothing and opens the door only
 * on success. The server sends a success or failure RPC to everyone. Each handler plays the
 * matching animation and sets bAnimationPlaying, which an animation event clears. The server's
 * scan coroutine waits on that flag, then unlocks the interact, evacuates it, and locks it again
 * after a success. Once the last player leaves the character trigger, the server closes an open
 * door and unlocks the interact.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;

[DisallowMultipleComponent]
public class JellyManBasementSecretDoorInteract : HawkNetworkSubBehaviour
{
    [SerializeField]
    private ClothingScriptableObject allowedClothesData = null;
    [SerializeField]
    private Animator animator = null;
    [SerializeField]
    private AutomaticSingleDoor automaticSingle = null;
    [SerializeField]
    private ActionEnterExitInteract actionEnterExitInteract = null;
    [SerializeField]
    private WobblyPlayerCharacterTrigger characterTrigger = null;

    private byte RPC_CLIENT_SUCCESS;
    private byte RPC_CLIENT_FAILURE;

    /// <summary>
    /// Non-null while a scan runs; set in OnDriverChanged and cleared at the end of
    /// ScanningEnumerator.
    /// </summary>
    private Coroutine scanningCoroutine = null;
    /// <summary>
    /// Set by the RPC handlers when an animation starts and cleared by
    /// AnimationEvent_FinishedAnimation. Both OnDriverChanged and the scan's wait read it.
    /// </summary>
    private bool bAnimationPlaying = false;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SUCCESS = networkObject.RegisterRPC(ClientSuccess);
        RPC_CLIENT_FAILURE = networkObject.RegisterRPC(ClientFailure);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        actionEnterExitInteract.onDriverChanged += OnDriverChanged;
        // The last-exit handler resets the open, locked state a successful scan leaves behind.
        characterTrigger.onServerLastPlayerExit += OnServerLastPlayerExited;
    }

    private void OnServerLastPlayerExited(PlayerCharacter playerCharacter)
    {
        // Acts only when the interact is locked and the door is open, which is the state after a
        // successful scan.
        if (actionEnterExitInteract.IsLocked(null) && automaticSingle.IsOpen())
        {
            automaticSingle.CloseDoor();
            actionEnterExitInteract.SetLocked(false);
        }
    }

    private IEnumerator ScanningEnumerator(PlayerController playerController)
    {
        PlayerCharacter character = playerController.GetPlayerCharacter();

        // If the driver has no character, nothing is locked, no RPC is sent, and only
        // scanningCoroutine is cleared.
        if (character)
        {
            if (actionEnterExitInteract)
            {
                actionEnterExitInteract.SetLocked(true);
            }

            bool bSuccess = ClothingManager.IsWearing(character.GetPlayerCharacterCustomize(), allowedClothesData);

            if (bSuccess)
            {
                networkObject.SendRPC(RPC_CLIENT_SUCCESS, RPCRecievers.Everyone);
            } else
            {
                networkObject.SendRPC(RPC_CLIENT_FAILURE, RPCRecievers.Everyone);
            }

            // Waits on this instance's bAnimationPlaying, which only the RPC handlers set. If the
            // animator is unassigned the flag stays false, and the wait passes on the next check.
            yield return new WaitUntil(() => { return !bAnimationPlaying; });

            if (bSuccess && automaticSingle)
            {
                automaticSingle.OpenDoor();
            }

            if (actionEnterExitInteract)
            {
                actionEnterExitInteract.SetLocked(false);
                // Unlocks before evacuating, then locks again only after a success. The door then
                // stays open and locked until OnServerLastPlayerExited resets it.
                actionEnterExitInteract.EvacuateAll(false);
                if (bSuccess) {
                    actionEnterExitInteract.SetLocked(true);
                }
            }
        }

        scanningCoroutine = null;
    }

    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // Starts a scan only on the server, with no scan or animation in progress, and only for a
        // non-null new driver.
        if (networkObject.IsServer() && scanningCoroutine == null && !bAnimationPlaying && currentDriver)
        {
            scanningCoroutine = StartCoroutine(ScanningEnumerator(currentDriver));
        }
    }

    /// <summary>
    /// Invoked by an animation event and is the only place bAnimationPlaying is cleared.
    /// </summary>
    public void AnimationEvent_FinishedAnimation()
    {
        bAnimationPlaying = false;
    }

    private void ClientFailure(HawkNetReader reader, HawkRPCInfo info)
    {
        // Ignores the RPC unless the host sent it.
        if (!info.sender.IsHost)
            return;

        if (animator)
        {
            bAnimationPlaying = true;

            animator.Play("Failed");
        }
    }

    private void ClientSuccess(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost) 
            return;

        if (animator)
        {
            bAnimationPlaying = true;
            
            animator.Play("Success");
        }
    }
}
