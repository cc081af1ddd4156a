/*
 * Debug driver for a road AI vehicle: finds the first PlayerVehicleRoadAI in the scene, can follow
 * it from above, hands it a target node, moves that node to a left-clicked surface point and steps
 * its simulation in FixedUpdate.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class TestVehicleAICamera : MonoBehaviour
{
    [SerializeField]
    private bool bTargetVehicle;

    [SerializeField]
    private float heightDistance = 30;

    [SerializeField]
    private bool bUseMouseRayForTarget = true;

    [SerializeField]
    private RoadNodeBase targetNode;

    [SerializeField]
    private bool bSimulateAI;

    private PlayerVehicleRoadAI ai;

    private void Update()
    {
        if (ai)
        {
            if (bTargetVehicle)
            {
                // Scrolling up lowers the camera; one scroll unit at 60 fps changes the height by
                // about 0.83 (1 × 1/60 × 50).
                heightDistance += -Input.mouseScrollDelta.y * Time.deltaTime * 50;
                transform.position = ai.transform.position + Vector3.up * heightDistance;
                transform.LookAt(ai.transform);
            }

            if (bUseMouseRayForTarget)
            {
                ai.SetTargetNode(targetNode);
            }
        }
        else
        {
            ai = FindObjectOfType<PlayerVehicleRoadAI>();
        }

        // Clicking repositions the node regardless of bUseMouseRayForTarget; that flag only
        // decides whether the node is passed to the AI.
        if (Input.GetMouseButtonDown(0))
        {
            if (targetNode)
            {
                if (TryGetComponent(out Camera camera))
                {
                    if (Physics.Raycast(camera.ScreenPointToRay(Input.mousePosition), out RaycastHit hit))
                    {
                        targetNode.transform.position = hit.point;
                    }
                }
            }
        }
    }

    private void FixedUpdate()
    {
        if (ai && bSimulateAI)
        {
            ai.SimulateVehicle();
        }
    }
}
