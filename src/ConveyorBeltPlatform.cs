using HawkNetworking;
using UnityEngine;

/// <summary>
/// A conveyor belt: carries what stands on it along its forward direction. Turning it on or off
/// ramps the current speed towards the belt speed or zero; the server copies on/off to clients.
/// </summary>
public class ConveyorBeltPlatform : Platform, IHawkNetworkSubBehaviour
{
    public System.Action<bool> onConveyorBeltOnChanged;
    public System.Action<float> onConveyorBeltCurrentSpeedChanged;

    /// <summary>
    /// Units per second along the forward direction; a negative speed runs the belt backwards.
    /// </summary>
    [SerializeField]
    private float speed = 2.0f;

    /// <summary>
    /// How fast the current speed follows the belt being turned on or off, in units per second².
    /// </summary>
    [SerializeField]
    private float acceleration = 4.0f;

    [SerializeField]
    private bool bOn = true;

    private byte RPC_CLIENT_SET_IS_ON;
    private HawkNetworkObject networkObject;
    private float currentSpeed;

    protected override void Awake()
    {
        base.Awake();

        // A belt that starts on runs at full speed at once.
        currentSpeed = bOn ? speed : 0.0f;
    }

    public void RegisterRPCs(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;

        RPC_CLIENT_SET_IS_ON = networkObject.RegisterRPC(ClientSetIsOn);
    }

    public void NetworkStart(HawkNetworkObject networkObject)
    {
    }

    public void NetworkPost(HawkNetworkObject networkObject)
    {
    }

    private void FixedUpdate()
    {
        float targetSpeed = bOn ? speed : 0.0f;
        if (currentSpeed != targetSpeed)
        {
            currentSpeed = Mathf.MoveTowards(currentSpeed, targetSpeed, acceleration * Time.fixedDeltaTime);
            onConveyorBeltCurrentSpeedChanged?.Invoke(currentSpeed);
        }
    }

    /// <summary>
    /// Server only: sets the state here and on every client.
    /// </summary>
    public void SetIsOn(bool bOn)
    {
        if (networkObject != null && !networkObject.IsServer())
        {
            return;
        }

        SetIsOn_Internal(bOn);

        if (networkObject != null)
        {
            networkObject.SendRPC(RPC_CLIENT_SET_IS_ON, true, RPCRecievers.EveryoneElse, bOn);
        }
    }

    /// <summary>
    /// Sets the state on this peer only, e.g. for cutscenes that every peer plays locally.
    /// </summary>
    public void SetIsOn_Internal(bool bOn)
    {
        if (this.bOn == bOn)
        {
            return;
        }

        this.bOn = bOn;
        onConveyorBeltOnChanged?.Invoke(bOn);
    }

    private void ClientSetIsOn(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        SetIsOn_Internal(reader.ReadBoolean());
    }

    public bool IsOn()
    {
        return bOn;
    }

    /// <summary>
    /// The belt's full speed, whether or not it is on.
    /// </summary>
    public float GetSpeed()
    {
        return speed;
    }

    /// <summary>
    /// The speed the belt runs at now, ramping between zero and the belt speed.
    /// </summary>
    public float GetCurrentSpeed()
    {
        return currentSpeed;
    }

    /// <summary>
    /// Riders are carried along the belt rather than with the belt's own motion.
    /// </summary>
    public override Vector3 GetVelocity()
    {
        return transform.forward * currentSpeed;
    }
}
