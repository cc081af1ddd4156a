/*
 * Buffers the latest input struct for a networked object and keeps the server and clients agreeing
 * on whether input is accepted. Subclasses fill the buffer from HandleInput, which Update calls at
 * a limited rate. EnqueueInput stores each value and, on clients, sends it unreliably to the
 * server, whose RPC handler overwrites its own copy. Enable and disable calls change a local flag,
 * and on the server the change is pushed to all clients, so input counts only when both the local
 * and the server flag are set.
 */
using HawkNetworking;
using UnityEngine;

public abstract class InputBufferMonoBehaviour<T> : HawkNetworkSubBehaviour, IInputControl where T : struct, IInput
{
    /// <summary>
    /// Example: at 60 frames per second frames are about 0.0167 s apart and the interval is about
    /// 0.0222 s, so HandleInput runs on every second frame; the timer restarts from the current
    /// time, so the rate never exceeds the frame rate.
    /// </summary>
    private const float SendInputFrames = 1f / 45f;

    private bool bIsControlsEnabled = true;
    private bool bServerIsControlsEnabled = true;

    /// <summary>
    /// Ids assigned by RegisterRPCs; they must be registered before anything is sent.
    /// </summary>
    private byte RPC_SERVER_RECIEVE_INPUT;
    private byte RPC_CLIENT_ENABLE_DISABLE_INPUT;

    private T latestInput;
    private float time;

    public System.Action onInputEnabled;
    public System.Action onInputDisabled;

    protected abstract void HandleInput();

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_SERVER_RECIEVE_INPUT = networkObject.RegisterRPC(ServerRecieveInput);
        RPC_CLIENT_ENABLE_DISABLE_INPUT = networkObject.RegisterRPC(ClientEnableDisableInput);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    protected virtual void Update()
    {
        if(Time.time - time >= SendInputFrames)
        {
            time = Time.time;
            if (IsControlsEnabled())
            {
                HandleInput();
            }
        }
    }

    protected void EnqueueInput(T input, bool bOverrideIsControlsEnabled = false)
    {
        // The override only skips the local flag, which lets a reset reach the buffer while
        // controls are disabled.
        if (bIsControlsEnabled || bOverrideIsControlsEnabled)
        {
            latestInput = input;

            if (!networkObject.IsServer())
            {
                ClientSendInput(input);
            }
        }
    }

    public T GetLatestInput()
    {
        return latestInput;
    }

    public bool IsControlsEnabled()
    {
        return bIsControlsEnabled && bServerIsControlsEnabled;
    }

    public bool IsNetworkReady()
    {
        return networkObject != null;
    }

    public virtual void EnableControls(PlayerController playerController)
    {
        bIsControlsEnabled = true;

        if (networkObject.IsServer())
        {
            ServerUpdateEnableDisable();
        }

        onInputEnabled?.Invoke();
    }

    public virtual void DisableControls(PlayerController playerController)
    {
        bIsControlsEnabled = false;

        if (networkObject.IsServer())
        {
            ServerUpdateEnableDisable();
        }

        onInputDisabled?.Invoke();
    }

    public virtual void ResetControls(PlayerController playerController)
    {
        // Clears the buffered input and pushes the cleared values like a normal input, so the
        // server's copy is cleared too unless the server has controls disabled.
        latestInput.ResetInput();
        EnqueueInput(latestInput, true);
    }

    protected void ClientSendInput(T input)
    {
        if (networkObject.IsServer())
            return;

        networkObject.SendRPCUnreliable(RPC_SERVER_RECIEVE_INPUT, RPCRecievers.Server, input.SerializeNonAlloc());
    }

    private void ServerUpdateEnableDisable()
    {
        // Sends only on a change, so repeated enable or disable calls cost no traffic.
        if (bServerIsControlsEnabled == bIsControlsEnabled)
            return;

        if (!networkObject.IsServer())
            return;

        bServerIsControlsEnabled = bIsControlsEnabled;
        networkObject.SendRPC(RPC_CLIENT_ENABLE_DISABLE_INPUT, RPCRecievers.All, bServerIsControlsEnabled);
    }

    private void ClientEnableDisableInput(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only accecpt RPC from the host.
        if (!info.sender.IsHost)
            return;

        // The server already set its own flag in ServerUpdateEnableDisable and also receives its
        // own broadcast, so it ignores it here.
        if (networkObject.IsServer())
            return;

        bServerIsControlsEnabled = reader.ReadBoolean();
    }

    private void ServerRecieveInput(HawkNetReader reader, HawkRPCInfo info)
    {
        // Input from clients is dropped while the server has controls disabled, leaving the
        // previous value buffered.
        if (IsControlsEnabled())
        {
            var inputData = reader.ReadBytesAndSize();
            latestInput = latestInput.Deserialize(inputData);
        }
    }
}
