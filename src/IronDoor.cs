/*
 * Opens and closes a gate by setting an Animator bool and turning its blocking collider off while
 * open. The server applies SetOpen locally and broadcasts it; ClientSetOpen applies it on other
 * peers and ignores the server's own copy. Two public methods play the open and close sounds at
 * the door's position.
 */
using HawkNetworking;
using UnityEngine;
using FMODUnity;

public class IronDoor : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_SET_OPEN;

    [SerializeField]
    [EventRef]
    private string openSound = "event:/Objects/Mine/Objects_Mine_MainGate_Open";
    [SerializeField]
    [EventRef]
    private string closeSound = "event:/Objects/Mine/Objects_Mine_MainGate_Closed";

    [SerializeField]
    private Collider collider;


    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_OPEN = networkObject.RegisterRPC(ClientSetOpen);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

    }

    public void SetOpen(bool bOpen)
    {
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        SetOpen_Internal(bOpen);
        networkObject.SendRPC(RPC_CLIENT_SET_OPEN, true, RPCRecievers.Others | RPCRecievers.Clients | RPCRecievers.Local, bOpen); 
    }

    // call animator to play open
    private void SetOpen_Internal(bool bOpen)
    {
        Animator animator = GetComponent<Animator>();
        if (animator)
        {
            animator.SetBool("bOpen", bOpen);
        }
        if(collider)
        {
            // The collider is disabled while open so objects can pass, and enabled again when
            // closed.
            collider.enabled = !bOpen;
        }
    }

    public void Animation_Play_OpenSound()
    {
        RuntimeManager.PlayOneShot(openSound, transform.position);
    }

    public void Animation_Play_CloseSound()
    {
        RuntimeManager.PlayOneShot(closeSound, transform.position);
    }

    private void ClientSetOpen(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already ran SetOpen_Internal in SetOpen, so its own copy of the broadcast is
        // skipped.
        if (networkObject.IsServer())
        {
            return;
        }

        SetOpen_Internal(reader.ReadBoolean());
    }
}
