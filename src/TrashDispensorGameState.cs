/*
 * Tracks which player controller is the trashman and stops that controller from being allowed
 * saved clothes. On the server, SetTrashmanPlayerController also sends an RPC to all receivers
 * carrying a flag and a network id. Each client reads that RPC and, if the flag is set, waits for
 * the object with that id to appear before applying it locally through the same setter.
 */
using HawkNetworking;
using UnityEngine;

public class TrashDispensorGameState : BaseArcadeGameState
{
    private byte RPC_CLIENT_TRASHMAN_SET;

    private Coroutine clientSetTrashmanCoroutine;
    private TrashDispensorPlayerController trashmanPlayerController;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        this.RPC_CLIENT_TRASHMAN_SET = networkObject.RegisterRPC(ClientRPCTrashmanSet);
    }

    private void ClientRPCTrashmanSet(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server set the trashman before sending, so it ignores its own broadcast (which would
        // send again).
        if (networkObject.IsServer())
            return;

        // A pending wait from an earlier RPC is cancelled, so an older trashman whose object
        // appears late cannot overwrite a newer choice.
        if (clientSetTrashmanCoroutine != null)
            StopCoroutine(clientSetTrashmanCoroutine);

        // Read order matches the send on the server: the flag first, then the id only when the
        // flag is true.
        bool hasTrashman = reader.ReadBoolean();
        if(hasTrashman)
        {
            uint trashmanNetID = reader.ReadUInt32();
            clientSetTrashmanCoroutine = StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<TrashDispensorPlayerController>(trashmanNetID, (x) =>
            {
                // The callback ignores a null result, leaving the current trashman in place.
                if (x)
                    SetTrashmanPlayerController(x);
            }));
        }
        else
        {
            SetTrashmanPlayerController(null);
        }
    }

    public void SetTrashmanPlayerController(TrashDispensorPlayerController trashmanPlayerController) 
    { 
        // The outgoing trashman gets saved clothes back before the new one has them taken away, so
        // at most one controller is restricted.
        if(this.trashmanPlayerController)
            this.trashmanPlayerController.SetAllowedSavedClothes(true);

        this.trashmanPlayerController = trashmanPlayerController;
       
        if(this.trashmanPlayerController)
           this.trashmanPlayerController.SetAllowedSavedClothes(false);

        if (networkObject.IsServer())
        {
            bool valid = trashmanPlayerController != null;
            // The id is 0 when there is no trashman, but clients read it only when valid is true.
            uint trashmanNetID = valid ? trashmanPlayerController.networkObject.GetNetworkID() : 0;
            networkObject.SendRPC(RPC_CLIENT_TRASHMAN_SET, RPCRecievers.All, valid, trashmanNetID);
        }
    }

    public TrashDispensorPlayerController GetTrashmanPlayerController() { return trashmanPlayerController; }
}
