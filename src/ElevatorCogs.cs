/*
 * Spins a set of cog transforms and plays sound emitters while a linked elevator moves. The
 * elevator is found through GUIDComponentManager from a GUID string, both right away and through
 * an assigned callback for one registered later. Its moving events then start or stop a single
 * rotation coroutine and play or stop every emitter. OnDestroy removes the callback and the event
 * handler.
 */
using System.Collections;
using UnityEngine;

[DisallowMultipleComponent]
public class ElevatorCogs : MonoBehaviour
{
    [SerializeField] private string elevatorGUIDStr;
    [SerializeField] private Transform[] cogTransforms;
    [SerializeField] private float rotationSpeed = 50f;
    [SerializeField] private Vector3 axis = Vector3.right;
    [SerializeField] private FMODUnity.StudioEventEmitter[] emitters;

    private System.Guid elevatorGUID;
    private Elevator elevator;

    private Coroutine coroutine;

    private void Start()
    {
        System.Guid.TryParse(elevatorGUIDStr, out elevatorGUID);
        if (UnitySingleton<GUIDComponentManager>.Instance)
        {
            GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(elevatorGUID);
            if (guidComponent)
            {
                OnElevatorAssigned(guidComponent);
            }

            // Registering the callback as well as doing the lookup above covers an elevator whose
            // GUID component appears after Start.
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(elevatorGUID, OnElevatorAssigned);
        }
    }

    private void OnDestroy()
    {
        if (UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(elevatorGUID, OnElevatorAssigned);
        }

        if (elevator)
        {
            elevator.onMovingChanged -= OnMovingChanged;
        }
    }

    private void OnElevatorAssigned(GUIDComponent component)
    {
        elevator = component.GetComponent<Elevator>();
        if (elevator)
        {
            elevator.onMovingChanged += OnMovingChanged;
        }
    }

    private void OnMovingChanged(bool bMoving)
    {
        if (bMoving)
        {
            // Keeping the handle ensures at most one rotation coroutine runs, even if moving is
            // reported twice.
            if (coroutine == null)
            {
                coroutine = StartCoroutine(UpdateCogs());
            }
        }
        else
        {
            if (coroutine != null)
            {
                // Stopping leaves the cogs at their current angle.
                StopCoroutine(coroutine);
                coroutine = null;
            }
        }

        if (emitters != null)
        {
            for (int i = 0; i < emitters.Length; i++)
            {
                FMODUnity.StudioEventEmitter emitter = emitters[i];
                if (emitter)
                {
                    if (bMoving)
                    {
                        emitter.Play();
                    }
                    else
                    {
                        emitter.Stop();
                    }
                }
            }
        }
    }

    private IEnumerator UpdateCogs()
    {
        while (true)
        {
            yield return null;

            if (cogTransforms != null)
            {
                // The angle is rotationSpeed in degrees per second times the frame time. At 50 and
                // a 0.02 s frame, each cog turns 1 degree about axis in its own local space.
                Quaternion deltaRotation = Quaternion.AngleAxis(Time.deltaTime * rotationSpeed, axis);
                for (int i = 0; i < cogTransforms.Length; i++)
                {
                    cogTransforms[i].localRotation *= deltaRotation;
                }
            }
        }
    }
}
