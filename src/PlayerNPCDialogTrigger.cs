using HawkNetworking;
using UnityEngine;

/// <summary>
/// This class trigger the player's NPC to say a specified line when a trigger event has been invoked
/// </summary>
public class PlayerNPCDialogTrigger : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_TRIGGER_DIALOG;

    [SerializeField] private NPCDialogScriptableObject dialogData;
    [SerializeField] private ColliderTriggerEvent triggerEvent;
    [SerializeField] private LayerMask collisionMask;
    [SerializeField] private NPCDialogType dialogType = NPCDialogType.Normal;
    [SerializeField] private bool bReplacePreviousDialog;
    [SerializeField] private PredicateComponent predicate;

    private PlayerNPCDialog playerNPCDialog;
    /// <summary>
    /// One-second cooldown, tracked separately on each instance that detects the collider.
    /// </summary>
    private float previousTriggerTime;      // To prevent double triggers

    /// <summary>
    /// Registers this script to the list of RPCs in the Player Controller
    /// </summary>
    /// <param name="networkObject"></param>
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_TRIGGER_DIALOG = networkObject.RegisterRPC(ClientTriggerDialog);
    }

    /// <summary>
    /// Called when the player's character has spawned
    /// </summary>
    /// <param name="networkObject"></param>
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Get dialog
        playerNPCDialog = gameObject.GetComponentElseParent<PlayerNPCDialog>();

        // Add trigger enter event listener
        if (triggerEvent)
        {
            triggerEvent.onTriggerEnter.AddListener(OnColliderTriggerEnter);
        }
    }

    /// <summary>
    /// Called when the trigger collider detects a collision
    /// </summary>
    /// <param name="triggerEvent"></param>
    /// <param name="collider"></param>
    private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // Check collision mask
        if ((1 << collider.gameObject.layer & collisionMask) == 0) return;
        // Nothing is sent before NetworkStart has provided the network object.
        if (networkObject == null) return;

        if (Time.time - previousTriggerTime >= 1.0f)
        {
            previousTriggerTime = Time.time;
            networkObject.SendRPC(RPC_CLIENT_TRIGGER_DIALOG, RPCRecievers.All);
        }
    }

    /// <summary>
    /// Client tells the client to play the dialog player's NPC
    /// </summary>
    /// <param name="reader"></param>
    /// <param name="info"></param>
    private void ClientTriggerDialog(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!playerNPCDialog) return;

        if (IsAllowedToPlay())
        {
            // Plays when the NPC is idle, or when replacing is enabled and the last line came from
            // another caller, so this trigger never restarts its own dialog.
            if (!playerNPCDialog.IsPlayingDialog() || (bReplacePreviousDialog && playerNPCDialog.GetLastCaller() != this))
            {
                // Dialog from an override takes precedence, along with its own type and replace
                // flag.
                GetOverrideDialog(out NPCDialogScriptableObject overrideDialog, out NPCDialogType overrideDialogType, out bool bOverrideReplaceCurrent);
                if (overrideDialog)
                {
                    playerNPCDialog.PlayDialog(overrideDialog, overrideDialogType, bOverrideReplaceCurrent, this);
                }
                else
                {
                    playerNPCDialog.PlayDialog(dialogData, dialogType, bReplacePreviousDialog, this);
                }
            }
        }
    }

    /// <summary>
    /// Is it allowed to play dialog
    /// </summary>
    public virtual bool IsAllowedToPlay()
    {
        return !predicate || predicate.IsTrue();
    }

    /// <summary>
    /// Override dialog that plays when triggered
    /// </summary>
    /// <returns></returns>
    public virtual void GetOverrideDialog(out NPCDialogScriptableObject dialog, out NPCDialogType dialogType, out bool bReplacePreviousDialog)
    {
        // The base returns no override, so the serialized dialog is used.
        dialog = null;
        dialogType = NPCDialogType.None;
        bReplacePreviousDialog = false;
    }
}
