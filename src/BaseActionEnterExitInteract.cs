/*
 * Provides a client-server protocol for enter and exit interactions. A client calls RequestEnter
 * or RequestExit, which sends the player's network ID to the server. The server handler checks
 * that the sender owns that player and that the action is not locked, then calls the subclass's
 * EnterAction or ExitAction, or reports failure. Subclasses report success through
 * ServerSuccessfullyEntered or ServerSuccessfullyExited, which notify the player's interactor on
 * the owning client and on the server. The lock is set on the server and sent to all peers.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public abstract class BaseActionEnterExitInteract : HawkNetworkSubBehaviour, IActionEnterExitInteract
{
    /// <summary>
    /// RPC IDs are assigned in RegisterRPCs; every send uses these fields, so sending depends on
    /// that call having run.
    /// </summary>
    private byte RPC_SERVER_ENTER_ACTION;
    private byte RPC_SERVER_EXIT_ACTION;

    private byte RPC_CLIENT_SUCCESSFULLY_ENTERED;
    private byte RPC_CLIENT_SUCCESSFULLY_EXITED;
    private byte RPC_CLIENT_FAILED_REQUEST;
    private byte RPC_CLIENT_SET_LOCKED;

    //Is the action locked-down from executing?
    protected bool bLocked = false;

    /// <summary>
    /// An extra per-player condition that IsAvaliableToEnter combines with the lock.
    /// </summary>
    public HawkFuncBool<PlayerController> isAllowedToInteract = new HawkFuncBool<PlayerController>();

    private bool bSetup = false;

    /// <summary>
    /// OnSetup runs once per instance. EnterAction and ExitAction call this method, so setup
    /// happens on first use.
    /// </summary>
    public void Setup()
    {
        if(bSetup)
        {
            return;
        }
        bSetup = true;
        OnSetup();
    }

    protected virtual void OnSetup()
    {

    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // OnNetworkDestroy runs when the network object is destroyed.
        networkObject.onDestroy.AddCallback(OnNetworkDestroy);
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_SERVER_ENTER_ACTION = networkObject.RegisterRPC(ServerRequestEnter);
        RPC_SERVER_EXIT_ACTION = networkObject.RegisterRPC(ServerRequestExit);

        RPC_CLIENT_SUCCESSFULLY_ENTERED = networkObject.RegisterRPC(ClientSuccessfullyEntered);
        RPC_CLIENT_SUCCESSFULLY_EXITED = networkObject.RegisterRPC(ClientSuccessfullyExited);
        RPC_CLIENT_FAILED_REQUEST = networkObject.RegisterRPC(ClientFailedRequest);
        RPC_CLIENT_SET_LOCKED = networkObject.RegisterRPC(ClientSetLocked);
    }

    /// <summary>
    /// The base versions only make sure setup has run; subclasses supply the real behaviour.
    /// </summary>
    protected virtual void EnterAction(PlayerController playerController, bool bInformPlayer = true)
    {
        Setup();
    }
    protected virtual void ExitAction(PlayerController playerController, bool bInformPlayer = true)
    {
        Setup();
    }
    protected virtual void OnNetworkDestroy(HawkNetworkObject networkObject)
    {

    }

    /// <summary>
    /// Only the player's network ID is sent, and the server looks the player up again. Nothing is
    /// sent when there is no network object.
    /// </summary>
    public void RequestEnter(PlayerController playerController)
    {
        if (!playerController)
        {
            return;
        }
        if(networkObject != null)
        {
            networkObject.SendRPC(RPC_SERVER_ENTER_ACTION, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
        }
    }

    public void RequestExit(PlayerController playerController)
    {
        if (!playerController)
        {
            return;
        }
        if (networkObject != null)
        {
            networkObject.SendRPC(RPC_SERVER_EXIT_ACTION, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
        }
    }

    public void ServerSuccessfullyEntered(PlayerController playerController)
    {
        if (!playerController)
        {
            return;
        }
        // The same RPC goes to the player's owner and to the server, so the interactor is updated
        // on both.
        if(networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SUCCESSFULLY_ENTERED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
            networkObject.SendRPC(RPC_CLIENT_SUCCESSFULLY_ENTERED, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
        }
    }

    public void ServerSuccessfullyExited(PlayerController playerController)
    {
        if (!playerController)
        {
            return;
        }
        if (networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SUCCESSFULLY_EXITED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
            networkObject.SendRPC(RPC_CLIENT_SUCCESSFULLY_EXITED, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
        }
    }

    public void ServerFailedRequest(PlayerController playerController)
    {
        if (!playerController)
        {
            return;
        }
        if (networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_FAILED_REQUEST, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
            networkObject.SendRPC(RPC_CLIENT_FAILED_REQUEST, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
        }
    }

    private void ServerRequestEnter(HawkNetReader reader, HawkRPCInfo info)
    {
        // The reader yields the ID that RequestEnter wrote.
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

        // A client may only act for a player it owns; requests naming someone else's player are
        // dropped silently. An unknown network ID gives null, which is dropped as well.
        if (!playerController || playerController.networkObject.GetOwner() != info.sender)
        {
            return;
        }

        // A locked action answers with a failure message rather than dropping the request, so the
        // requesting client is told.
        if (IsLocked(playerController))
        {
            ServerFailedRequest(playerController);
            return;
        }
        EnterAction(playerController);
    }
    private void ServerRequestExit(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        // Same ownership and lock rules as ServerRequestEnter.
        if (!playerController || playerController.networkObject.GetOwner() != info.sender)
        {
            return;
        }
        if (IsLocked(playerController))
        {
            ServerFailedRequest(playerController);
            return;
        }
        ExitAction(playerController);
    }

    private void ClientSuccessfullyExited(HawkNetReader reader, HawkRPCInfo info)
    {
        // Runs on each peer that receives the message; an unknown ID or a missing interactor is
        // ignored.
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (playerController)
        {
            PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
            if (playerControllerInteractor)
            {
                playerControllerInteractor.OnExitedAction(this);
            }
        }
    }
    private void ClientSuccessfullyEntered(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (playerController)
        {
            PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
            if (playerControllerInteractor)
            {
                playerControllerInteractor.OnEnteredAction(this);
            }
        }
    }

    private void ClientFailedRequest(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (playerController)
        {
            PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
            if (playerControllerInteractor)
            {
                playerControllerInteractor.OnFailedActionRequest(this);
            }
        }
    }
    private void ClientSetLocked(HawkNetReader reader, HawkRPCInfo info)
    {
        // The receiving peer takes the server's value as its own lock state.
        bLocked = reader.ReadBoolean();
    }

    public virtual bool IsAvaliableToEnter(PlayerController playerController)
    {
        // Available only while unlocked and while the isAllowedToInteract condition returns true
        // for this player.
        return !bLocked && isAllowedToInteract.Invoke(playerController);     
    }

    public virtual string GetInteractString(PlayerController playerController)
    {
        return "Interact";
    }

    public virtual bool IsInteractKeyDisplayed(PlayerController playerController)
    {
        return true;
    }

    /// <summary>
    /// Only the server changes the lock; calls on clients do nothing.
    /// </summary>
    public void SetLocked(bool bLocked)
    {
        if(networkObject == null)
        {
            return;
        }
        if(networkObject.IsServer())
        {
            this.bLocked = bLocked;
            networkObject.SendRPC(RPC_CLIENT_SET_LOCKED, true, RPCRecievers.All, bLocked);
        }
    }

    /// <summary>
    /// Subclasses can override this to lock per player; the server handlers use it for both enter
    /// and exit.
    /// </summary>
    public virtual bool IsLocked(PlayerController playerController)
    {
        return bLocked;
    }

    /// <summary>
    /// Base order is 0.
    /// </summary>
    public virtual int GetOrderID()
    {
        return 0;
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }
}
