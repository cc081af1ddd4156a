/*
 * Pulls a nearby trailer connector part onto a fixed connector, but only when the parent
 * WorldDynamicObject is not the original object. A trigger records the last connector part that
 * entered. On each physics step where that part is disconnected and Wait seconds have passed since
 * OnDisconnect, its vehicle's velocity is set toward pullTowardsConnector, and the two are
 * attached once within 0.05 units.
 */
using UnityEngine;

/// <summary>
/// Whenever destructable is destructed dynamically, this will pull trailers towards it even if you are stationary
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Collider))]
public class TrailerConnectorPuller : MonoBehaviour
{
    private const float PullStrength = 3f;
    private const float Wait = 3f;

    [SerializeField] private PlayerVehicleTrailerConnector pullTowardsConnector;
    
    private PlayerVehicleTrailerConnectorPart pullingPart;
    private float lastDisconnectTime;
    private WorldDynamicObject worldDynamicObject;

    private void Awake()
    {
        worldDynamicObject = GetComponentInParent<WorldDynamicObject>();
    }

    void FixedUpdate()
    {
        // lastDisconnectTime starts at 0, so before any disconnect the wait counts from Time.time
        // zero; the delay keeps a freshly detached trailer from being pulled back at once.
        if (worldDynamicObject && !worldDynamicObject.IsOrignalObject() && Time.time - lastDisconnectTime >= Wait && pullingPart && !pullingPart.IsConnected() && pullTowardsConnector)
        {
            PlayerVehicleMovement playerVehicleMovement = pullingPart.GetComponentInParent<PlayerVehicleMovement>();

            if (playerVehicleMovement)
            {
                Rigidbody rb = playerVehicleMovement.GetRigidbody();

                if (rb)
                {
                    Vector3 diff = pullTowardsConnector.transform.position - pullingPart.transform.position;
                    Vector3 direction = diff.normalized;

                    // Velocity is overwritten, not added, so the part approaches at a steady 3
                    // units per second.
                    rb.velocity = direction * PullStrength;

                    if (diff.magnitude <= 0.05f)
                    {
                        pullTowardsConnector.AttachTrailer(pullingPart);
                    }
                }
            }
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        PlayerVehicleTrailerConnectorPart part = other.GetComponent<PlayerVehicleTrailerConnectorPart>();

        if (part)
        {
            pullingPart = part;
        }
    }

    private void OnTriggerExit(Collider other)
    {
        // Clears only when the recorded part leaves; another part leaving keeps the current one.
        if (other.GetComponent<PlayerVehicleTrailerConnectorPart>() == pullingPart)
        {
            pullingPart = null;
        }
    }

    public void OnDisconnect()
    {
        lastDisconnectTime = Time.time;
    }
}
