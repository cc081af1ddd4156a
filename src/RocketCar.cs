/*
 * Adds a rocket push to a road vehicle and grants a reward vehicle to drivers. Awake hooks the
 * movement's accelerate event, the driver change event and the network start callback. That
 * callback stores the network object, which later checks need in order to tell whether this side
 * is the server.
 */
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerVehicleRoad))]
public class RocketCar : MonoBehaviour
{
    /// <summary>
    /// Rocket at the end of the car that gives boost on accelerate
    /// </summary>
    [SerializeField]
    Transform rocketTransform;

    [SerializeField]
    float force = 10f;


    HawkNetworkObject networkObject;


    PlayerVehicleRoad playerVehicleRoad;

    [SerializeField]
    private RewardVehicleData rewardVehicle;

    private void Awake()
    {
        PlayerVehicleRoadMovement playerVehicleRoadMovement = GetComponent<PlayerVehicleRoadMovement>();

        if (playerVehicleRoadMovement)
        {
            playerVehicleRoadMovement.onAccelerate += OnAccelerate;
        }

        playerVehicleRoad = GetComponent<PlayerVehicleRoad>();
        if (playerVehicleRoad)
        {
            playerVehicleRoad.onPlayerDriverChanged += OnDriverChanged;
            playerVehicleRoad.networkStart.AddCallback(NetworkStart);
        }
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // Until NetworkStart runs the object is null and no reward is given; personal vehicles
        // never reward their driver.
        if (networkObject != null && networkObject.IsServer())
        {
            if (currentDriver && playerVehicleRoad && !playerVehicleRoad.IsPersonalVehicle())
                Unlock(currentDriver);
        }
    }

    void Unlock(PlayerController playerController)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        if (rewardVehicle)
        {
            rewardVehicle.Reward(new[] { playerController });
        }
    }

    private void OnAccelerate(Rigidbody rigidbody, float accelerate)
    {
        // Only positive throttle fires the rocket; zero or negative input adds no force.
        if (rocketTransform && accelerate > 0)
        {
            // ForceMode.Acceleration ignores mass. Example: force 10 and accelerate 0.5 give 5
            // along the rocket's backward direction plus 0.5 upward.
            rigidbody.AddForce(-rocketTransform.forward * force * accelerate, ForceMode.Acceleration);
            rigidbody.AddForce(Vector3.up * force * 0.1f * accelerate, ForceMode.Acceleration);
        }
    }
}
