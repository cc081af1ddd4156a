/*
 * Drives a forklift's fork up and down, with the server deciding its height. The local driving
 * client reads two buttons through input hints and packs them into one signed byte. It sends that
 * byte to the server only when a button changes. The server stores the value as input, adds it
 * into a clamped height each physics step and writes that height to the configurable joint's
 * target. Each time the server input is set, it also tells clients whether the fork is moving, and
 * clients start or end a looping mechanism sound. The RPC ids and the network object arrive
 * through callbacks on the sibling road vehicle, which Awake registers.
 */
using FMODUnity;
using HawkNetworking;
using Rewired;
using UnityEngine;


[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerVehicleRoad))]
public class ForkLift : MonoBehaviour
{
    /// <summary>
    /// Upper bound for currentHeight; FixedUpdate clamps the height to the range 0..maxHeight.
    /// </summary>
    [SerializeField]
    private float maxHeight = 5f;

    [SerializeField]
    [EventRef]
    private string forkLiftSound = "event:/Vehicles/Forklift_Mechanism";

    private const string Rewired_Up = "Vehicle_Special_1";
    private const string Rewired_Down = "Vehicle_Special_3";
    /// <summary>
    /// Height change per second at full input: with input 1 and a 0.02 s fixed step, the height
    /// rises by 0.04 each step.
    /// </summary>
    private const float MoveSpeed = 2f;

    /// <summary>
    /// RPC ids, assigned in RegisterRPCs when the network object registers its RPCs.
    /// </summary>
    private byte RPC_SERVER_INPUT_UPDATED;
    private byte RPC_CLIENT_FORK_LIFT_MOVING;

    [SerializeField]
    private ConfigurableJoint forkJoint;

    private PlayerVehicleRoad vehicleRoad;
    private HawkNetworkObject networkObject;

    private Vector3 startForkPosition;

    /// <summary>
    /// currentHeight only changes on the server; input holds the last value passed to
    /// SetServerInput, which from the RPC is -1, 0 or 1.
    /// </summary>
    private float currentHeight;
    private float input;

    /// <summary>
    /// Button state of the local driver; bClientDirty marks a change not yet sent and is cleared in
    /// FixedUpdate when the RPC goes out.
    /// </summary>
    private bool bClientRaise;
    private bool bClientLower;
    private bool bClientDirty;

    private FMOD.Studio.EventInstance forkLiftSoundInstance;

    private void Awake()
    {
        // Hooks into the road vehicle's callbacks so that RPC registration, network start, enable
        // changes and driver changes all reach this component.
        vehicleRoad = GetComponent<PlayerVehicleRoad>();
        if(vehicleRoad)
        {
            vehicleRoad.networkStart.AddCallback(NetworkStart);
            vehicleRoad.registerRPCs.AddCallback(RegisterRPCs);
            vehicleRoad.onVehicleEnabledChanged += OnVehicleEnabledChanged;
            vehicleRoad.onPlayerDriverChanged += OnPlayerDriverChanged;
        }

        if(forkJoint)
        {
            startForkPosition = forkJoint.transform.localPosition;
        }
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_SERVER_INPUT_UPDATED = networkObject.RegisterRPC(ServerInputUpdated);
        RPC_CLIENT_FORK_LIFT_MOVING = networkObject.RegisterRPC(ClientForkLiftMoving);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void OnDestroy()
    {
        // The sound handle is only valid while the fork moves; stopping immediately and releasing
        // keeps the instance from outliving the object.
        if(forkLiftSoundInstance.isValid())
        {
            forkLiftSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            forkLiftSoundInstance.release();
        }

        // A local driver still has the Raise and Lower hints added by StartControling, so they are
        // removed before this component goes away.
        if(vehicleRoad && vehicleRoad.GetDriverPlayerController() && vehicleRoad.GetDriverPlayerController().IsLocal())
        {
            StopControling(vehicleRoad.GetDriverPlayerController());
        }
    }

    private void FixedUpdate()
    {
        // Nothing runs until NetworkStart has supplied the network object.
        if(networkObject == null)
        {
            return;
        }

        if(networkObject.IsServer() && forkJoint)
        {
            // Worked example: height 4.99 with input 1 adds 0.04 and is clamped back to 5. The
            // joint target is written as the height along negative up.
            currentHeight += input * MoveSpeed * Time.fixedDeltaTime;
            currentHeight = Mathf.Clamp(currentHeight, 0, maxHeight);
            forkJoint.targetPosition = Vector3.up * -currentHeight;
        }

        if(vehicleRoad)
        {
            PlayerController driver = vehicleRoad.GetDriverPlayerController();
            // Only the client that owns the driver sends input, and only after a change. If both
            // buttons are held, raise wins and 1 is sent.
            if(driver && driver.networkObject.IsOwner() && bClientDirty)
            {
                bClientDirty = false;
                sbyte data = 0;
                if(bClientRaise)
                {
                    data = 1;
                }
                else if(bClientLower)
                {
                    data = -1;
                }
                networkObject.SendRPC(RPC_SERVER_INPUT_UPDATED, RPCRecievers.Server, data);
            }
        }
    }

    private void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // Any driver change resets the input to 0, so the fork stops and clients are told it
        // stopped; on clients this call returns at once.
        SetServerInput(0);

        // Hints follow the local player: they are removed from the driver who left and added to
        // the one who entered.
        if(previousDriver && previousDriver.IsLocal())
        {
            StopControling(previousDriver);
        }

        if(currentDriver && currentDriver.IsLocal())
        {
            StartControling(currentDriver);
        }
    }

    private void StartControling(PlayerController driverController)
    {
        PlayerControllerInputHint playerControllerInputHint = driverController.GetPlayerControllerInputHint();
        if(playerControllerInputHint)
        {
            // The hint calls these handlers with its action name, and they update the client
            // button flags.
            playerControllerInputHint.AddHint(this, Rewired_Up, "Raise", OnRaise_ButtonUpdate);
            playerControllerInputHint.AddHint(this, Rewired_Down, "Lower", OnLower_ButtonUpdate);
        }
    }

    private void StopControling(PlayerController driverController)
    {
        PlayerControllerInputHint playerControllerInputHint = driverController.GetPlayerControllerInputHint();
        if(playerControllerInputHint)
        {
            playerControllerInputHint.RemoveHint(this, Rewired_Up);
            playerControllerInputHint.RemoveHint(this, Rewired_Down);
        }
    }

    private void OnRaise_ButtonUpdate(InputHintData hintData, Player player)
    {
        // The dirty flag is only raised on a change, so holding a button sends one RPC on press
        // and one on release.
        const bool defaultDirty = true;
        bool bPrevious = bClientRaise;
        if(player.GetButton(hintData.actionName))
        {
            bClientRaise = true;
        }
        else
        {
            bClientRaise = false;
        }

        if(bClientRaise != bPrevious)
        {
            bClientDirty |= defaultDirty;
        }
    }

    private void OnLower_ButtonUpdate(InputHintData hintData, Player player)
    {
        const bool defaultDirty = true;
        bool bPrevious = bClientLower;
        if(player.GetButton(hintData.actionName))
        {
            bClientLower = true;
        }
        else
        {
            bClientLower = false;
        }

        if(bClientLower != bPrevious)
        {
            bClientDirty |= defaultDirty;
        }
    }

    private void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        // Turning the component off also stops FixedUpdate, so the fork neither moves nor sends
        // input while the vehicle is disabled.
        enabled = bVehicleEnabled;
    }

    private void ServerInputUpdated(HawkNetReader reader, HawkRPCInfo info)
    {
        // Runs only on the server, and only accepts the byte when the sender owns the current
        // driver's network object.
        if(!networkObject.IsServer())
        {
            return;
        }
            
        PlayerController driver = vehicleRoad.GetDriverPlayerController();
        if(driver && driver.networkObject.GetOwner() == info.sender)
        {
            SetServerInput(reader.ReadSByte());
        }
    }

    private void ClientForkLiftMoving(HawkNetReader reader, HawkRPCInfo info)
    {
        if(forkJoint == null)
        {
            return;
        }

        bool bMoving = reader.ReadBoolean();
        // A repeated true does nothing once the instance exists. On false, triggerCue lets the
        // event reach its ending cue, release frees it, and clearHandle makes isValid false so the
        // next start creates a new instance.
        if(bMoving)
        {
            if(!forkLiftSoundInstance.isValid())
            {
                forkLiftSoundInstance = RuntimeManager.CreateInstance(forkLiftSound);
                RuntimeManager.AttachInstanceToGameObject(forkLiftSoundInstance, forkJoint.transform, forkJoint.GetComponent<Rigidbody>());
                forkLiftSoundInstance.start();
            }
        }
        else if(forkLiftSoundInstance.isValid())
        {
            forkLiftSoundInstance.triggerCue();
            forkLiftSoundInstance.release();
            forkLiftSoundInstance.clearHandle();
        }
    }

    private void SetServerInput(float input)
    {
        if(networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        this.input = input;

        // The cast truncates, so 0.5 would count as not moving; the values the RPC carries are -1,
        // 0 and 1.
        bool bMoving = (int)input != 0;
        // The receivers include the local client, so a host also hears the mechanism sound.
        networkObject.SendRPC(RPC_CLIENT_FORK_LIFT_MOVING, true, RPCRecievers.LocalClientOnly | RPCRecievers.OtherClients, bMoving);
    }
}
