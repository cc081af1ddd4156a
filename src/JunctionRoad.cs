/*
 * Holds one approach to a junction: the start nodes whose onward nodes carry traffic in, and the
 * lights shown for it. EnableRoads and DisableRoads open or close those onward nodes. Closing
 * happens only while at least one light is active in the hierarchy, so an approach whose lights
 * are all hidden stays open. Start subscribes to each light's enable and disable events so the
 * routes follow a light being switched on or off. The light state is read from the first light
 * alone.
 */
using UnityEngine;

[System.Serializable]
public class JunctionRoad
{
    [SerializeField]
    public RoadJunctionNodeStart[] startNodes;
    [SerializeField]
    public TrafficLight[] trafficLights;


    public void Start()
    {
        if (trafficLights != null)
        {
            foreach (var trafficLight in trafficLights)
            {
                if (trafficLight)
                {
                    // When a light object turns back on, the routes are opened or closed to match
                    // that light state.
                    trafficLight.onEnable.AddCallback(TrafficLightCheckEnabled);
                    trafficLight.onDisable.AddCallback(TrafficLightCheckDisabled);
                }
            }
        }
    }
    
    private void TrafficLightCheckEnabled()
    {
        // Any state other than Green, including Yellow, closes the routes.
        if (GetTrafficLightState() != TrafficLight.TrafficLightState.Green)
        {
            DisableRoads();
        }
        else
        {
            EnableRoads();
        }
    }
    private void TrafficLightCheckDisabled()
    {
        // Once no light is active, the routes reopen, so traffic is not held by a light that
        // cannot be seen.
        if (!HasTrafficLights())
        {
            EnableRoads();
        }
    }
    

    public void EnableRoads()
    {
        foreach (RoadJunctionNodeStart startNode in startNodes)
        {
            if (startNode)
            {
                startNode.EnableNextNodes();
            }
        }
    }

    public void DisableRoads()
    {
        // With no active light, this call does nothing and the routes stay as they were.
        if (HasTrafficLights())
        {
            foreach (RoadJunctionNodeStart startNode in startNodes)
            {
                if (startNode)
                {
                    startNode.DisableNextNodes();
                }
            }
        }
    }

    public void ShowLight(TrafficLight.TrafficLightState trafficLightState)
    {
        for (int i = 0; i < trafficLights.Length; i++)
        {
            TrafficLight trafficLight = trafficLights[i];
            if (trafficLight)
            {
                trafficLight.ShowLights(trafficLightState);
            }
        }
    }

    public bool HasTrafficLights()
    {
        for (int i = 0; i < trafficLights.Length; i++)
        {
            TrafficLight trafficLight = trafficLights[i];
            // Only lights that exist and are active in the scene count, so a light whose object is
            // switched off does not hold traffic.
            if (trafficLight && trafficLight.gameObject.activeInHierarchy)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// With no lights, or a missing first light, this returns Green, so TrafficLightCheckEnabled
    /// opens the routes.
    /// </summary>
    public TrafficLight.TrafficLightState GetTrafficLightState()
    {
        if (trafficLights != null && trafficLights.Length > 0)
        {
            if (trafficLights[0])
            {
                return trafficLights[0].GetCurrentLightState();
            }
        }

        return TrafficLight.TrafficLightState.Green;
    }
}
