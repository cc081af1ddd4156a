/*
 * Colours a row of floor indicators for an elevator located by GUID. The elevator is picked up now
 * if it is registered, or later through the manager's assigned callback, and then onReachedFloor
 * drives refreshes. Each indicator index is treated as a floor number.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class LiftIndicator : MonoBehaviour
{
    [SerializeField]
    private MeshRenderer[] floorIndicators;
    [SerializeField]
    private Material onFloorMaterial;
    [SerializeField]
    private Material offFloorMaterial;
    [SerializeField]
    private Material lockedFloorMaterial;
    [SerializeField]
    private int indicatorFloorNum;
    [SerializeField]
    private string elevatorGUIDStr;

    private System.Guid elevatorGUID;
    private Elevator elevator;

    private void Awake()
    {
        // Parsed once, so OnEnable and OnDisable add and remove the callback under the same key.
        System.Guid.TryParse(elevatorGUIDStr, out elevatorGUID);
    }

    private void OnEnable()
    {
        if (UnitySingleton<GUIDComponentManager>.Instance)
        {
            var elevatorGUIDComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(elevatorGUID);
            if (elevatorGUIDComponent)
            {
                // Handles an elevator that is already registered; the assigned callback covers one
                // that registers later.
                OnElevatorAssigned(elevatorGUIDComponent);
            }

            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(elevatorGUID, OnElevatorAssigned);
        }
    }

    private void OnDisable()
    {
        if (UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(elevatorGUID, OnElevatorAssigned);
        }

        if (elevator)
        {
            elevator.onReachedFloor -= OnReachedFloor;
        }
    }

    private void OnElevatorAssigned(GUIDComponent component)
    {
        this.elevator = component.GetComponent<Elevator>();

        if (elevator)
        {
            elevator.onReachedFloor += OnReachedFloor;

            // Refreshes immediately so the indicators match the elevator before its next floor
            // event.
            OnReachedFloor(elevator.GetCurrentFloorNum());
        }
    }

    /// <summary>
    /// Lets other code refresh the materials without waiting for a floor change.
    /// </summary>
    public void UpdateFloorMaterials()
    {
        if (elevator)
        {
            OnReachedFloor(elevator.GetCurrentFloorNum());
        }
    }

    private void OnReachedFloor(int floorNum)
    {
        if (!elevator) return;

        // Worked example: at floorNum 1 with floors 0 to 2 reachable and floor 3 not reachable,
        // the indicators become off, on, off, locked.
        for (int i = 0; i < floorIndicators.Length; i++)
        {
            var indicator = floorIndicators[i];
            if (indicator)
            {
                if (elevator.CanReachFloor(i))
                {
                    indicator.sharedMaterial = i == floorNum ? onFloorMaterial : offFloorMaterial;
                }
                else
                {
                    indicator.sharedMaterial = lockedFloorMaterial;
                }
            }
        }
    }
}
