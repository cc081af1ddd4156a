/*
 * Rotates which road of a traffic junction gets a green light, on a fixed timer. Awake shows red
 * on every road, hooks its lights, blocks its routes and picks a random road to start the cycle
 * from. When a network manager exists, only the server keeps the component enabled, so only the
 * server runs Update. Update starts a coroutine every 15 seconds that hands green to the next road
 * in array order, wrapping to the first. The coroutine field stops a new change from starting
 * while one is still running.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Junction : MonoBehaviour
{
    /// <summary>
    /// Seconds between the starts of two road changes, measured against roadTime.
    /// </summary>
    private const float ChangeRoadInterval = 15.0f;

    [SerializeField]
    private JunctionRoad[] junctionRoadsStart;

    private int activeRoadIndex;
    /// <summary>
    /// Starts at 0, so the first change fires once Time.time reaches 15; until then no road has
    /// been opened.
    /// </summary>
    private float roadTime;

    /// <summary>
    /// Holds the running change; while it is non-null, Update starts no further change.
    /// </summary>
    private Coroutine coroutine;

    void Awake()
    {
        HawkNetworkManager networkManager = HawkNetworkManager.DefaultInstance;

        foreach (var junctionRoad in junctionRoadsStart)
        {
            junctionRoad.ShowLight(TrafficLight.TrafficLightState.Red);
            junctionRoad.Start();
            junctionRoad.DisableRoads();
        }

        // The int overload of Random.Range excludes the upper bound, so with 3 roads this gives 0,
        // 1 or 2. This road only sets where the cycle begins: the first change turns the road
        // after it green.
        activeRoadIndex = Random.Range(0, junctionRoadsStart.Length);
        if (networkManager)
        {
            // On clients the component disables itself. Without a network manager it stays enabled
            // and runs the cycle locally.
            enabled = networkManager.IsServer();
        }
    }

    void Update()
    {
        if (Time.time - roadTime >= ChangeRoadInterval && coroutine == null)
        {
            // Set when the change starts, not when it ends, so the next change starts 15 seconds
            // after this one began.
            roadTime = Time.time;

            // Example with 3 roads: from index 2 the next is 3, which wraps to 0.
            int newActiveRoadIndex = activeRoadIndex + 1;
            if (newActiveRoadIndex >= junctionRoadsStart.Length)
            {
                newActiveRoadIndex = 0;
            }

            coroutine = StartCoroutine(ChangeActiveRoad(newActiveRoadIndex));
        }
    }

    /// <summary>
    /// A four-second sequence: yellow on the old road for 2 s, then red on the old road and yellow
    /// on the new one for 2 s, then green. The parameter hides the field, so the field is only
    /// changed at the explicit this. assignment.
    /// </summary>
    private IEnumerator ChangeActiveRoad(int activeRoadIndex)
    {
        if (activeRoadIndex < 0 || activeRoadIndex >= junctionRoadsStart.Length)
        {
            yield break;
        }

        SetActiveRoadLights(TrafficLight.TrafficLightState.Yellow);
        yield return new WaitForSeconds(2.0f);

        // Must run before the index changes, because the helpers act on the road at the current
        // field value.
        DisableActiveRoad();
        this.activeRoadIndex = activeRoadIndex;
        SetActiveRoadLights(TrafficLight.TrafficLightState.Yellow);
        yield return new WaitForSeconds(2.0f);

        EnableActiveRoad();

        // Clearing this lets Update schedule the next change.
        coroutine = null;
    }

    /// <summary>
    /// Switches roads at once, with no yellow phase in between.
    /// </summary>
    private void SetActiveRoad(int activeRoadIndex)
    {
        if (activeRoadIndex < 0 || activeRoadIndex >= junctionRoadsStart.Length)
        {
            return;
        }

        DisableActiveRoad();
        this.activeRoadIndex = activeRoadIndex;
        EnableActiveRoad();
    }

    private void SetActiveRoadLights(TrafficLight.TrafficLightState trafficLightState)
    {
        if (activeRoadIndex < 0 || activeRoadIndex >= junctionRoadsStart.Length)
        {
            return;
        }

        junctionRoadsStart[activeRoadIndex].ShowLight(trafficLightState);
    }

    private void EnableActiveRoad()
    {
        if (activeRoadIndex < 0 || activeRoadIndex >= junctionRoadsStart.Length)
        {
            return;
        }

        JunctionRoad road = junctionRoadsStart[activeRoadIndex];
        road.EnableRoads();
        road.ShowLight(TrafficLight.TrafficLightState.Green);
    }

    /// <summary>
    /// Closes the current road's routes and sets its lights to red; this is the reverse of
    /// EnableActiveRoad.
    /// </summary>
    private void DisableActiveRoad()
    {
        if (activeRoadIndex < 0 || activeRoadIndex >= junctionRoadsStart.Length)
        {
            return;
        }

        JunctionRoad road = junctionRoadsStart[activeRoadIndex];
        road.DisableRoads();
        road.ShowLight(TrafficLight.TrafficLightState.Red);
    }
}
