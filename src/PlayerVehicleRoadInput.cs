/*
 * Defines the road vehicle's networked input and a static FillInput that reads it from a Rewired
 * player; the wrecking ball input reuses FillInput. The two axes are sent compressed, and the two
 * flags are packed into one eight-flag mask. PlayerVehicleRoadInput queues a filled input each
 * frame for a local driver once the network is ready.
 */
using UnityEngine;
using Rewired;
using HawkNetworking;

[System.Serializable]
public struct VehicleRoadInput : IInput, IHawkMessage
{
    public float acceleration;
    public float steering;

    public bool bHorn;
    public bool bHandbrake;

    /// <summary>
    /// Resets to no throttle with handbrake on, so a vehicle without input brakes and stays parked
    /// instead of coasting.
    /// </summary>
    public void ResetInput()
    {
        acceleration = 0f;
        steering = 0f;
        bHorn = false;
        bHandbrake = true;
    }

    public void Deserialize(HawkNetReader reader)
    {
        acceleration = reader.ReadCompressedSingleInput();
        steering = reader.ReadCompressedSingleInput();
        // The mask order must mirror WriteMask: the last six flags are always written false and
        // are discarded on read.
        reader.ReadMask(out bHorn, out bHandbrake,
            out _, out _, out _,
            out _, out _, out _);
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(acceleration);
        writer.WriteCompressedInput(steering);
        writer.WriteMask(bHorn, bHandbrake,
            false, false, false,
            false, false, false);
    }
}

[DisallowMultipleComponent]
public class PlayerVehicleRoadInput : PlayerVehicleInput<VehicleRoadInput>, IVehicleRoadInput
{
    [Tooltip("Whether we use the gamepad triggers to accelerate/deaccelerate")] [SerializeField]
    private bool bUseTriggers = true;
    
    /// <summary>
    /// These action ids are shared statics resolved on the first FillInput call, so any caller gets
    /// them without setup of its own.
    /// </summary>
    private static bool bRewired_Input_Setup = false;
    private static int Rewired_Acceleration_id = -1;
    private static int Rewired_Acceleration_Alt_id = -1;
    private static int Rewired_SteerAxis_id = -1;
    private static int Rewired_bHorn_id = -1;
    private static int Rewired_Handbrake_id = -1;

    private static void InputSetup ()
    {
        if (bRewired_Input_Setup)
            return;
        bRewired_Input_Setup = true;
        //Rewired
        Rewired_Acceleration_id = ReInput.mapping.GetActionId("Acceleration");
        Rewired_Acceleration_Alt_id = ReInput.mapping.GetActionId("Acceleration_Alt");
        Rewired_SteerAxis_id = ReInput.mapping.GetActionId("SteerAxis");
        Rewired_bHorn_id = ReInput.mapping.GetActionId("Horn");
        Rewired_Handbrake_id = ReInput.mapping.GetActionId("Handbrake");
    }

    public static VehicleRoadInput FillInput(Rewired.Player player, bool bUseTriggers = true)
    {
        InputSetup();

        VehicleRoadInput inputOut = new VehicleRoadInput();
        // bUseTriggers chooses between the Acceleration and Acceleration_Alt actions, and both
        // feed the same field.
        inputOut.acceleration = bUseTriggers ? player.GetAxis(Rewired_Acceleration_id) : player.GetAxis(Rewired_Acceleration_Alt_id);
        inputOut.steering = player.GetAxis(Rewired_SteerAxis_id);
        inputOut.bHorn = player.GetButton(Rewired_bHorn_id);
        inputOut.bHandbrake = player.GetButton(Rewired_Handbrake_id);

        return inputOut;
    }

    protected override void HandleInput()
    {
        if (!IsNetworkReady())
            return;

        PlayerController playerController = GetDriverController();
        if (playerController is null)
            return;
        if (!playerController.IsLocal())
            return;
        PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
        if (playerControllerInputManager is null)
            return;
        Rewired.Player rewiredPlayer = playerControllerInputManager.GetRewiredPlayer();
        if (rewiredPlayer == null)
            return;

        VehicleRoadInput inputOut = FillInput(rewiredPlayer, bUseTriggers);
        EnqueueInput(inputOut);
    }
}
