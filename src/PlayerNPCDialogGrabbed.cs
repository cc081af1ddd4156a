using HawkNetworking;
using UnityEngine;

/// <summary>
/// Plays interrupt dialog chosen by how many players are holding the NPC. The server sends the
/// count, and every receiver plays the matching entry.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerNPCDialog))]
public class PlayerNPCDialogGrabbed : GrabStat
{
    /// <summary>
    /// Server RPC
    /// Tell the clients how many players are grabbing the NPC
    /// </summary>
    private byte RPC_CLIENT_GRAB_COUNT;
    /// <summary>
    /// Server RPC
    /// Same thing as above but this is for ungrabbing
    /// </summary>
    private byte RPC_CLIENT_UNGRAB_COUNT;

    [SerializeField, Tooltip("The array indicates how many players are grabbing the NPC")]
    private NPCDialogScriptableObject[] grabbedDialogData;
    [SerializeField, Tooltip("The array indicates how many players are still holding after an ungrab event the NPC")]
    private NPCDialogScriptableObject[] ungrabbedDialogData;

    private PlayerNPCDialog npcDialog;
    private PlayerNPCController npcController;
    private HawkNetworkObject networkObject;

    private void Awake()
    {
        // Found on this object or a parent. The callbacks are hooked only when a controller is
        // found, so without one no RPCs are registered and networkObject stays null.
        npcDialog = gameObject.GetComponentElseParent<PlayerNPCDialog>();
        npcController = gameObject.GetComponentElseParent<PlayerNPCController>();

        if (npcController)
        {
            npcController.networkStart.AddCallback(NetworkStart);
            npcController.registerRPCs.AddCallback(RegisterRPCs);
        }
    }

    /// <summary>
    /// Registers the grab and ungrab RPCs on the NPC's network object
    /// </summary>
    /// <param name="networkObject"></param>
    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_GRAB_COUNT = networkObject.RegisterRPC(ClientGrabCount);
        RPC_CLIENT_UNGRAB_COUNT = networkObject.RegisterRPC(ClientUngrabCount);
    }

    /// <summary>
    /// Called when the NPC's network object has started
    /// </summary>
    /// <param name="networkObject"></param>
    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    /// <summary>
    /// Called when the NPC is grabbed
    /// </summary>
    /// <param name="character">The player that is grabbing the NPC</param>
    /// <param name="handJoint">The hand that is grabbing the NPC</param>
    public override void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        base.OnPlayerArmGrab(character, handJoint);
        
        // Subtracting one makes the first grabber use element 0. For example, 2 holders give index
        // 1.
        int count = GetPlayersGrabbingCount() - 1;
        // Only the server sends. networkObject stays null until NetworkStart runs.
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_GRAB_COUNT, RPCRecievers.All, (byte)count);
        }
    }

    /// <summary>
    /// Called when the NPC is released
    /// </summary>
    /// <param name="character">The player that is releasing the NPC</param>
    /// <param name="handJoint">The hand that is releasing the NPC</param>
    public override void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        base.OnPlayerArmRelease(character, handJoint);
        
        // After a release this is the number of remaining holders, so 0 (nobody left) uses element
        // 0 of the ungrabbed array.
        int count = GetPlayersGrabbingCount();
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_UNGRAB_COUNT, RPCRecievers.All, (byte)count);
        }
    }

    /// <summary>
    /// Client RPC
    /// Gets called on the client to play the NPC dialog of how many players are still grabbing the NPC 
    /// </summary>
    /// <param name="reader"></param>
    /// <param name="info"></param>
    private void ClientUngrabCount(HawkNetReader reader, HawkRPCInfo info)
    {
        // The clamp plus the check below means out-of-range counts play nothing. For example, with
        // 3 entries a count of 5 clamps to 3 and is skipped.
        int count = Mathf.Clamp(reader.ReadByte(), 0, ungrabbedDialogData.Length);
        if (count < ungrabbedDialogData.Length && npcDialog)
        {
            npcDialog.PlayDialog(ungrabbedDialogData[count], NPCDialogType.Interrupt, true, null);
        }
    }

    /// <summary>
    /// Client RPC
    /// Gets called on the client to play the NPC dialog of how many players are grabbing the NPC 
    /// </summary>
    /// <param name="reader"></param>
    /// <param name="info"></param>
    private void ClientGrabCount(HawkNetReader reader, HawkRPCInfo info)
    {
        int count = Mathf.Clamp(reader.ReadByte(), 0, grabbedDialogData.Length);
        if (count < grabbedDialogData.Length && npcDialog)
        {
            npcDialog.PlayDialog(grabbedDialogData[count], NPCDialogType.Interrupt, true, null);
        }
    }
}
