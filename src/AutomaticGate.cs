/*
 * Slides a kinematic rigidbody gate sideways while anything on the allowed layers is inside its
 * detection triggers, and keeps it shut while the required house lock is locked. Trigger handlers
 * keep a list of objects inside; the first entry sets the gate open and the last exit sets it
 * closed. Each change flips progress so the motion reverses from the current point. Only the
 * server advances progress and moves the body in FixedUpdate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ToolChunkSorter))]
[RequireComponent(typeof(BuyableHouseLock))]
public class AutomaticGate : HawkNetworking.HawkNetworkBehaviour
{
    [SerializeField] private float openDistance = 10;

    [SerializeField] private ColliderTriggerEvent[] detectionEvents;
    [SerializeField] private Rigidbody doorRigidbody;
    [SerializeField] private LayerMask allowedMask;

    private const float DoorSpeed = 1f;

    private bool bIsOpen = false;
    private bool bIsMoving = false;
    private bool bIsLocked = false;

    private Vector3 orignalDoorPosition;
    private Vector3 openDoorPosition;

    private List<GameObject> objectsInTrigger = new List<GameObject>();

    /// <summary>
    /// Fraction of the current travel, 1 at rest; FixedUpdate stops moving once it reaches 1.
    /// </summary>
    private float progress = 1;

    protected override void Awake()
    {
        base.Awake();

        if (detectionEvents != null)
        {
            foreach (var detectionEvent in detectionEvents)
            {
                detectionEvent.onTriggerEnter.AddListener(OnTriggerEntered);
                detectionEvent.onTriggerExit.AddListener(OnTriggerExited);
            }
        }


        if (doorRigidbody)
        {
            // Kinematic so that MovePosition, not forces, drives it along the path.
            doorRigidbody.isKinematic = true;

            orignalDoorPosition = doorRigidbody.position;
            // The open position lies openDistance along the body's right axis from its starting
            // point; with the default 10 the gate travels ten units.
            openDoorPosition = orignalDoorPosition + doorRigidbody.transform.right * openDistance;
        }

        BuyableHouseLock buyableHouseLock = GetComponent<BuyableHouseLock>();
        if(buyableHouseLock)
        {
            buyableHouseLock.onLocked += Lock;
            buyableHouseLock.onUnlocked += Unlock;
        }
    }

    void FixedUpdate()
    {
        if (networkObject == null)
        {
            return;
        }

        if (!bIsMoving)
        {
            return;
        }

        if (networkObject.IsServer())
        {
            // DoorSpeed 1 makes a full travel take one second of fixed steps, such as 50 steps of
            // 0.02 s.
            progress += Time.fixedDeltaTime * DoorSpeed;

            if (bIsOpen)
            {
                doorRigidbody.MovePosition(Vector3.Lerp(orignalDoorPosition, openDoorPosition, progress));
            }
            else
            {
                doorRigidbody.MovePosition(Vector3.Lerp(openDoorPosition, orignalDoorPosition, progress));
            }
            if (progress >= 1)
            {
                bIsMoving = false;
            }
        }
    }

    public void Lock()
    {
        bIsLocked = true;
        // Closes the gate only if it is open; the list of objects inside is kept so Unlock can
        // reopen it.
        OnLastTriggerExited();
    }

    public void Unlock()
    {
        bIsLocked = false;

        if(objectsInTrigger.Count > 0)
        {
            OnFirstTriggerEntered();
        }
    }

    private void OnFirstTriggerEntered()
    {
        if (!bIsOpen && !bIsLocked)
        {
            // 1 - progress turns a partly finished close into a partly finished open at the same
            // spot: 0.25 through closing is 75% open, and 0.75 through opening is the same point.
            progress = 1 - progress;
            bIsOpen = true;
            // When locked the state stays closed; Unlock opens it if someone is still inside
            // the trigger.
            bIsMoving = !bIsLocked;
        }
    }

    private void OnLastTriggerExited()
    {
        if(bIsOpen)
        {
            bIsOpen = false;
            bIsMoving = true;
            progress = 1 - progress;
        }
    }

    private void OnTriggerEntered(ColliderTriggerEvent triggetEvent, Collider collider)
    {
        if(!HawkMathUtils.IsInLayerMask(collider.gameObject.layer, allowedMask))
        {
            return;
        }

        if(!objectsInTrigger.Contains(collider.gameObject))
        {
            objectsInTrigger.Add(collider.gameObject);
            if(objectsInTrigger.Count == 1)
            {
                OnFirstTriggerEntered();
            }
        }
    }

    private void OnTriggerExited(ColliderTriggerEvent triggetEvent, Collider collider)
    {
        if (!HawkMathUtils.IsInLayerMask(collider.gameObject.layer, allowedMask))
        {
            return;
        }

        // Destroyed entries are dropped too, so a destroyed object cannot hold the gate open.
        if (objectsInTrigger.RemoveAll(x => !x || x == collider.gameObject) > 0)
        {
            if (objectsInTrigger.Count == 0)
            {
                OnLastTriggerExited();
            }
        }
    }
}
