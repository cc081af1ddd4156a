/// <summary>
/// On the server, handles networked objects that fall into this below-map trigger. Player
/// characters are killed, while vehicles and dynamic objects are stopped and placed back on the
/// ground found by a downward raycast. Only non-trigger colliders count. A repeat hit from the same
/// behaviour within 0.2 seconds is ignored, so several colliders of one object arriving together
/// are handled once.
/// </summary>
public class UndermapTrigger : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Only the most recent behaviour is remembered, so hits from two objects that alternate are
    /// each handled.
    /// </summary>
    private HawkNetworking.HawkNetworkBehaviour previousCheck;
    private float time;

    private void OnTriggerEnter(UnityEngine.Collider other)
    {
        if (HawkNetworking.HawkNetworkManager.DefaultInstance.IsServer() && !other.isTrigger)
        {
            HawkNetworking.HawkNetworkBehaviour networkBehaviour = other.GetComponentElseParent<HawkNetworking.HawkNetworkBehaviour>();
            if (networkBehaviour != null)
            {
                // If they enter this trigger in quick sucession, return
                if (previousCheck == networkBehaviour && UnityEngine.Time.time - time <= 0.2f)
                {
                    return;
                }

                previousCheck = networkBehaviour;
                time = UnityEngine.Time.time;

                // Behaviours without a network object are recorded for the repeat check but
                // otherwise ignored.
                if (networkBehaviour.networkObject != null)
                {
                    // Undermap players by killing them
                    if (networkBehaviour is PlayerCharacter)
                    {
                        PlayerCharacter playerCharacter = networkBehaviour as PlayerCharacter;
                        if (!playerCharacter)
                        {
                            return;
                        }

                        playerCharacter.Kill(0.0f);
                    }
                    else if (networkBehaviour is PlayerVehicle || networkBehaviour is DynamicObject)
                    {
                        // Built from layer names on each call; the ray below hits only these
                        // layers and ignores triggers.
                        int raycastLayerMask = UnityEngine.LayerMask.GetMask("Terrain", "World", "Default", "Vehicle", "DynamicObject");

                        // The first Rigidbody found is the one repositioned; velocities are
                        // cleared on all of them.
                        UnityEngine.Rigidbody[] rigidbodies = networkBehaviour.GetComponentsInChildren<UnityEngine.Rigidbody>();

                        if (rigidbodies.Length == 0)
                        {
                            return;
                        }

                        // Perform a raycast to find the map
                        UnityEngine.Vector3 position = rigidbodies[0].position;
                        // Starts the ray high above the body's x and z, so it finds the top
                        // surface at that spot. With no hit, the object is left where it is.
                        position.y = 10000.0f;

                        if (UnityEngine.Physics.Raycast(position, UnityEngine.Vector3.down, out UnityEngine.RaycastHit hit, float.MaxValue, raycastLayerMask, UnityEngine.QueryTriggerInteraction.Ignore))
                        {
                            // Find the bounds of the network behaviour
                            UnityEngine.Collider[] colliders = rigidbodies[0].GetComponentsInChildren<UnityEngine.Collider>();

                            if (colliders.Length == 0)
                            {
                                return;
                            }

                            // Starts from the first collider's bounds, then widens them over every
                            // later non-trigger collider.
                            UnityEngine.Bounds bounds = colliders[0].bounds;
                            for (int i = 1; i < colliders.Length; i++)
                            {
                                if (!colliders[i].isTrigger)
                                {
                                    bounds.Encapsulate(colliders[i].bounds);
                                }
                            }

                            // Reset the velocity
                            for (int i = 0; i < rigidbodies.Length; i++)
                            {
                                // Clears falling speed so the object doesn't keep dropping after
                                // being moved.
                                rigidbodies[i].velocity = UnityEngine.Vector3.zero;
                                rigidbodies[i].angularVelocity = UnityEngine.Vector3.zero;
                            }

                            // Set the position above the map
                            rigidbodies[0].transform.position = hit.point + new UnityEngine.Vector3(0.0f, bounds.size.y, 0.0f);
                        }
                    }
                }
            }
        }
    }
}
