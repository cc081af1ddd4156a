/*
 * Carries the joint between a trailer and the vehicle towing it. Connect refuses null input, a
 * second connection and original world objects, then joins this part's body to the tower's
 * rigidbody with a linear-locked configurable joint. OnConnected and Disconnect both work out the
 * head vehicle and the chain depth, then raise onConnected or onDisconnected. Trailer controls
 * listen to those events to sync state. Disconnect also calls back into the connector so its
 * cooldown starts.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(SphereCollider))]
public class PlayerVehicleTrailerConnectorPart : MonoBehaviour
{
    public delegate void TrailerConnectorDelegate(PlayerVehicle connectedParent, PlayerVehicleTrailerConnector connectedTrailer, int connectedLayer);
    public TrailerConnectorDelegate onConnected;
    public TrailerConnectorDelegate onDisconnected;

    PlayerVehicleTrailerConnector connectedTrailer;

    ConfigurableJoint connectedJoint;

    public bool Connect(PlayerVehicleTrailerConnector connectorTrailer)
    {
        // Returning false leaves the calling connector unattached, so a later trigger contact can
        // try again.
        if (!connectorTrailer) return false;

        if (IsConnected()) return false;

        WorldDynamicObject connectedWorldDynamicObject = gameObject.GetComponentElseParent<WorldDynamicObject>();
        // An original world object never connects. If the towing road vehicle has a driver, a
        // replacement is forced, and false is returned either way.
        if(connectedWorldDynamicObject && connectedWorldDynamicObject.IsOrignalObject())
        {
            //if this is an original object, we need to force a replacement 
            PlayerVehicleRoad parentPlayerVehicleRoad = connectorTrailer.GetComponentInParent<PlayerVehicleRoad>();
            if (parentPlayerVehicleRoad && parentPlayerVehicleRoad.GetDriverPlayerController())
            {
                connectedWorldDynamicObject.ForceReplacement();
            }
            // Reached for every original object, whether or not a replacement was forced.
            return false;
        }

        PlayerVehicleMovement thisVehicleMovement = GetComponentInParent<PlayerVehicleMovement>();
        PlayerVehicleMovement otherVehicleMovement = connectorTrailer.GetComponentInParent<PlayerVehicleMovement>();
        if(thisVehicleMovement && otherVehicleMovement)
        {
            Rigidbody thisRigidbody = thisVehicleMovement.GetRigidbody();
            Rigidbody otherRigidbody = otherVehicleMovement.GetRigidbody();

            if (thisRigidbody && otherRigidbody )
            {
                {
                    // Without its own rigidbody this part could not hold a joint. One is added and
                    // fixed to this vehicle's body so it moves with it. Parts that already have a
                    // rigidbody skip both.
                    if (!gameObject.GetComponent<Rigidbody>())
                    {
                        gameObject.AddComponent<Rigidbody>();
                    
                        FixedJoint fixedJoint = gameObject.AddComponent<FixedJoint>();
                        if(fixedJoint)
                        {
                            fixedJoint.connectedBody = thisRigidbody;
                        }
                    }
                

                    if (thisVehicleMovement)
                    {
                        // Locking x, y and z keeps the part at a fixed offset from the towing
                        // body. Angular motion keeps the ConfigurableJoint default of free, driven
                        // in slerp mode.
                        connectedJoint = gameObject.AddComponent<ConfigurableJoint>();
                        connectedJoint.connectedBody = otherRigidbody;

                        connectedJoint.xMotion = ConfigurableJointMotion.Locked;
                        connectedJoint.yMotion = ConfigurableJointMotion.Locked;
                        connectedJoint.zMotion = ConfigurableJointMotion.Locked;

                        connectedJoint.rotationDriveMode = RotationDriveMode.Slerp;
                    }
                }
            }

            // Set only when both movements were found, so IsConnected stays false otherwise.
            connectedTrailer = connectorTrailer;

            OnConnected(connectedTrailer);    
        }

        // Reaching here counts as success to the caller, which then records this part and its
        // vehicle.
        return true;
    }

    void OnConnected( PlayerVehicleTrailerConnector connectedTrailer )
    {
        if (!connectedTrailer) return;

        PlayerVehicle parentVehicle = connectedTrailer.GetComponentInParent<PlayerVehicle>();
        if (parentVehicle)
        {
            PlayerVehicle connectedVehicle = null;
            // The layer is the chain depth. A trailer pulled directly by a vehicle gets 1. If the
            // tower is itself a trailer with a control at layer 1, this one gets 2, and the
            // reported parent is that control's own parent, the chain's head.
            int connectedLayer = 1;
            PlayerVehicleTrailerControl trailerControl = parentVehicle.GetComponent<PlayerVehicleTrailerControl>();
            if (trailerControl) 
            {
                connectedVehicle = trailerControl.GetParentVehicle();
                connectedLayer = trailerControl.GetConnectedLayer() + 1;
            }
            else
            {
                connectedVehicle = parentVehicle;
            }

            onConnected?.Invoke(connectedVehicle, connectedTrailer, connectedLayer);
        }
    }

    public void Disconnect()
    {
        // Uses the same head-and-layer lookup as OnConnected so listeners get matching values. If
        // the connector has no PlayerVehicle above it, nothing is undone.
        if (!IsConnected()) return;

        PlayerVehicle parentVehicle = connectedTrailer.GetComponentInParent<PlayerVehicle>();
        if (parentVehicle)
        {
            PlayerVehicle connectedVehicle = null;
            int connectedLayer = 1;
            PlayerVehicleTrailerControl trailerControl = parentVehicle.GetComponent<PlayerVehicleTrailerControl>();
            if (trailerControl)
            {
                connectedVehicle = trailerControl.GetParentVehicle();
                connectedLayer = trailerControl.GetConnectedLayer() + 1;
            }
            else
            {
                connectedVehicle = parentVehicle;
            }

            // Unattaching first clears the connector's references and starts its cooldown, before
            // listeners hear of the disconnect.
            connectedTrailer.UnattachTrailer();

            onDisconnected?.Invoke(connectedVehicle, connectedTrailer, connectedLayer);

            connectedTrailer = null;

            // Only the configurable joint is removed; the rigidbody and fixed joint added in
            // Connect stay for the next connection.
            Destroy(connectedJoint);
        }
    }

    public PlayerVehicle GetPlayerVehicle()
    {
        return GetComponentInParent<PlayerVehicle>();
    }

    public bool IsConnected()
    {
        // Unity object truthiness, so this is false when unset or when the connector has been
        // destroyed.
        return connectedTrailer;
    }

}
