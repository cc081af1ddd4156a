using HawkNetworking;
using UnityEngine;

/// <summary>
/// Drives a train that has no driver, on the server: runs it from station to station, stops and
/// waits at each one with the station told, and turns back at the end of the line.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerTrain))]
public class PlayerTrainAi : MonoBehaviour
{
    private enum State
    {
        Driving,
        Stopping,
        Waiting
    }

    /// <summary>
    /// Below this speed the train counts as stopped.
    /// </summary>
    private const float StoppedSpeed = 0.05f;

    [SerializeField]
    private float cruiseSpeed = 15f;

    [SerializeField]
    private float stationSpeed = 2f;

    [SerializeField, Tooltip("Distance from a station at which the train starts slowing down")]
    private float brakingDistance = 40f;

    [SerializeField]
    private float stationWaitTime = 10f;

    private PlayerTrain playerTrain;
    private PlayerTrainMovement trainMovement;

    private State state = State.Driving;
    private float direction = 1f;
    private TrainTrackStationNode targetStation;
    private TrainTrackStationNode stoppingStation;
    private float waitTime;

    private void Awake()
    {
        playerTrain = GetComponent<PlayerTrain>();
        trainMovement = GetComponent<PlayerTrainMovement>();
    }

    private void FixedUpdate()
    {
        HawkNetworkObject networkObject = playerTrain.networkObject;
        // A player in the driver's seat drives the train himself.
        if (networkObject == null || !networkObject.IsServer() || !trainMovement || playerTrain.GetDriverPlayerController())
        {
            return;
        }

        playerTrain.TurnEngineOn();

        float currentSpeed = trainMovement.GetCurrentSpeed();

        TrainInput input = new TrainInput();
        // The movement adds the throttle times its acceleration each step, so a difference of one
        // or more gives full throttle and smaller ones ease in.
        input.acceleration = Mathf.Clamp(GetTargetSpeed(currentSpeed) - currentSpeed, -1f, 1f);
        trainMovement.SimulateMovement(input);
    }

    private float GetTargetSpeed(float currentSpeed)
    {
        bool bStopped = Mathf.Abs(currentSpeed) < StoppedSpeed;

        switch (state)
        {
            case State.Stopping:
                if (bStopped)
                {
                    if (stoppingStation)
                    {
                        stoppingStation.OnTrainEnteredStation(playerTrain);
                        waitTime = Time.time;
                        state = State.Waiting;
                    }
                    else
                    {
                        // End of the line: go back the way we came.
                        direction = -direction;
                        state = State.Driving;
                    }
                }
                return 0f;

            case State.Waiting:
                if (Time.time - waitTime < stationWaitTime)
                {
                    return 0f;
                }

                if (stoppingStation)
                {
                    stoppingStation.OnTrainExitedStation(playerTrain);
                }
                stoppingStation = null;
                state = State.Driving;
                return direction * cruiseSpeed;
        }

        // The movement looks ahead by the sign of its speed, so the track ahead is only asked for
        // once the train moves the way it is meant to.
        if (bStopped || Mathf.Sign(currentSpeed) != direction)
        {
            return direction * cruiseSpeed;
        }

        TrainTrackStationNode station = trainMovement.GetFrontTravelingTowardsTrackStationNode();
        if (targetStation && station != targetStation)
        {
            // The front of the train has reached the station it was heading for.
            stoppingStation = targetStation;
            targetStation = null;
            state = State.Stopping;
            return 0f;
        }

        targetStation = station;

        if (!trainMovement.GetFrontTravelingTrainTrackNode())
        {
            stoppingStation = null;
            state = State.Stopping;
            return 0f;
        }

        if (station)
        {
            // Slows down over the braking distance, arriving at station speed.
            float distance = Vector3.Distance(transform.position, station.GetPosition());
            return direction * Mathf.Lerp(stationSpeed, cruiseSpeed, distance / brakingDistance);
        }

        return direction * cruiseSpeed;
    }
}
