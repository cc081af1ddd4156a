using HawkNetworking;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// This class trigger the player's NPC to say a specified line when a trigger event has been invoked
/// </summary>
public class PlayerNPCDialogTriggerSequential : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_TRIGGER_DIALOG;

    [SerializeField] private NPCDialogScriptableObject[] dialogData;
    [SerializeField] private ColliderTriggerEvent triggerEvent;
    [SerializeField] private LayerMask collisionMask;
    [SerializeField] private NPCDialogType dialogType = NPCDialogType.Normal;
    [SerializeField] private bool bReplacePreviousDialog;
    [SerializeField] private PredicateComponent predicate;

    private PlayerNPCDialog playerNPCDialog;
    private int dialogDataIndex;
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
        if (networkObject == null) return;

        // Wait before playing the next line
        if (!playerNPCDialog.IsPlayingDialog() && Time.time - previousTriggerTime >= 1.0f)
        {
            previousTriggerTime = Time.time;
            // The index is sent first, then incremented. With 3 entries the sequence is 0, 1, 2,
            // then it wraps back to 0.
            networkObject.SendRPC(RPC_CLIENT_TRIGGER_DIALOG, RPCRecievers.All, dialogDataIndex++);
        }

        // Recycle dialog if it exceeds the amount
        if (dialogDataIndex >= dialogData.Length)
        {
            dialogDataIndex = 0;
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
            // The index comes from the sender, so every receiver plays the same entry regardless
            // of its own counter.
            int playIndex = reader.ReadInt32();
            if (!playerNPCDialog.IsPlayingDialog() || (bReplacePreviousDialog && playerNPCDialog.GetLastCaller() != this))
            {
                playerNPCDialog.PlayDialog(dialogData[playIndex], dialogType, bReplacePreviousDialog, this);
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
}
