/*
 * Drives a seesaw from two seats on the server. The component stays disabled, so FixedUpdate does
 * not run, until a seat's driver change reports someone seated. From then on, each physics step
 * pushes the hinge rigidbody up at every seat whose occupant is holding push-up.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(HawkTransformSync))]
[RequireComponent(typeof(ToolChunkSorter))]
public class SeeSaw : HawkNetworking.HawkNetworkBehaviour
{
    [UnityEngine.SerializeField]
    private SeeSawChair leftChair;

    [UnityEngine.SerializeField]
    private SeeSawChair rightChair;

    [UnityEngine.SerializeField]
    private Rigidbody hingRigidbody;

    private HawkTransformSync transformSync;

    /// <summary>
    /// Applied as a continuous force (ForceMode.Force) on every FixedUpdate while push-up is held.
    /// </summary>
    private const float Force = 5000f;

    protected override void Awake()
    {
        base.Awake();

        transformSync = GetComponent<HawkTransformSync>();
    }

    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Starts disabled so that FixedUpdate does no work while both seats are empty.
        enabled = false;

        if (leftChair && rightChair)
        {
            leftChair.onDriverChanged += OnDriverChanged;
            rightChair.onDriverChanged += OnDriverChanged;
        }
    }

    private void FixedUpdate()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (!leftChair || !rightChair || !hingRigidbody)
        {
            return;
        }

        // left side up
        if (leftChair.GetPlayerSeeSawInput() && leftChair.GetPlayerSeeSawInput().GetLatestInput().bPushup)
        {
            hingRigidbody.AddForceAtPosition(Vector3.up * Force, leftChair.transform.position, ForceMode.Force);
        }

        // right side up
        if (rightChair.GetPlayerSeeSawInput() && rightChair.GetPlayerSeeSawInput().GetLatestInput().bPushup)
        {
            hingRigidbody.AddForceAtPosition(Vector3.up * Force, rightChair.transform.position, ForceMode.Force);
        }
    }

    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        if (leftChair && rightChair)
        {
            // The incoming driver counts as well. The seesaw turns off only when neither seat has
            // a driver and the event carries none.
            enabled = leftChair.HasDriver() || rightChair.HasDriver() || currentDriver;
        }
    }
}
