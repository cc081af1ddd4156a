/*
 * Sits on the towing side's trigger sphere. When a connector part enters it, the part is asked to
 * connect, and on success the part and its vehicle are remembered. Unattaching clears them, stamps
 * the time and tells the parent vehicle's puller. New attaches are refused until three seconds
 * after that stamp.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(SphereCollider))]
public class PlayerVehicleTrailerConnector : MonoBehaviour
{
    /// <summary>
    /// Seconds that must pass after the last unattach before a trigger contact may attach again.
    /// Because time starts at zero, nothing attaches in the first three seconds of play either.
    /// </summary>
    const float Wait = 3;

    PlayerVehicle connectedVehicle;
    PlayerVehicleTrailerConnectorPart connectedPart;

    float time;

    public void AttachTrailer( PlayerVehicleTrailerConnectorPart connectorPart )
    {
        // Only one part is held at a time, so a second part entering the trigger is ignored.
        if (connectedPart) return;

        if(connectorPart.Connect( this ))
        {
            connectedPart = connectorPart;
            connectedVehicle = connectorPart.GetPlayerVehicle();
        }
    }

    public void UnattachTrailer()
    {
        connectedPart = null;
        connectedVehicle = null;

        // Starts the cooldown checked in OnTriggerEnter.
        time = Time.time;

        PlayerVehicle playerVehicle = GetComponentInParent<PlayerVehicle>();
        if(playerVehicle)
        {
            TrailerConnectorPuller trailerConnectorPuller = playerVehicle.GetComponentInChildren<TrailerConnectorPuller>();
            if(trailerConnectorPuller)
            {
                trailerConnectorPuller.OnDisconnect();
            }
        }
    }

    void OnTriggerEnter(Collider other)
    {
        if ((Time.time - time) >= Wait)
        {
            PlayerVehicleTrailerConnectorPart connectorPart = other.GetComponent<PlayerVehicleTrailerConnectorPart>();
            if (connectorPart)
            {
                AttachTrailer(connectorPart);
            }
        }
    }

    public PlayerVehicle GetConnectedVehicle() { return connectedVehicle; }

    
}
