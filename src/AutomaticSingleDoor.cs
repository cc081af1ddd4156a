/*
 * Slides a door between a closed and an open point when allowed objects enter or leave trigger
 * volumes, or when Set, Toggle or ToggleDoor are called. Only the server moves the door. OpenDoor
 * and CloseDoor start a coroutine that broadcasts the new open state, flips progress and enables
 * the component. FixedUpdate then advances progress each physics step, lerps the door, and
 * disables the component on arrival. The moving flag is replicated separately through SetMoving,
 * so every peer starts and stops the looping sound and fires onMovingChanged. Requests made
 * mid-move are kept in bPending and bPendOpening and replayed when the move ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using HawkNetworking;
using FMODUnity;
using FMOD.Studio;

[DisallowMultipleComponent]
public class AutomaticSingleDoor : AutomaticDoor
{
    /// <summary>
    /// All listed trigger volumes feed one shared objectsInTrigger list, so the door stays open
    /// while any of them holds an allowed object.
    /// </summary>
    [SerializeField]
    private ColliderTriggerEvent[] detectionEvents;
    [SerializeField]
    private Transform door;
    /// <summary>
    /// Colliders whose layer is outside this mask are ignored on both enter and exit.
    /// </summary>
    [SerializeField]
    private LayerMask allowedMask;

    // if bWaitTillDoorHasFinishedMoving is True
    // then any changes to door movement will wait
    // Ex. if door is opening and then is triggered to close... it will wait and start to close when previous action is done
    [SerializeField]
    private bool bWaitTillDoorHasFinishedMoving = false;
    /// <summary>
    /// Starting state: Awake treats the door's current position as the open point when true and as
    /// the closed point when false. On the server it is rewritten each time a move starts.
    /// </summary>
    [SerializeField]
    private bool bIsOpen = false;
    /// <summary>
    /// Seconds OpenEnumerator waits before marking the door as moving. The component is enabled
    /// before the wait, so the door already travels during it; this delays the moving state and
    /// loop sound, not the motion.
    /// </summary>
    [SerializeField]
    private float openDelay = 0;
    /// <summary>
    /// Same as openDelay, for CloseEnumerator.
    /// </summary>
    [SerializeField]
    private float closeDelay = 0;

    [SerializeField]
    [EventRefAttribute]
    [Tooltip("When door is opening (Should be a oneshot)")]
    private string openSoundStr;
    [SerializeField]
    [EventRefAttribute]
    [Tooltip("When door is closing (Should be a oneshot)")]
    private string closeSoundStr;
    [SerializeField]
    [EventRefAttribute]
    [Tooltip("When door has stopped moving (Should be a oneshot)")]
    private string stopSoundStr;
    [SerializeField]
    [EventRefAttribute]
    [Tooltip("When door is moving (Should be a looping sound)")]
    private string loopSoundStr;
    [SerializeField]
    private bool bLoopTriggerCue; // for looping sounds does it end played in end cue or just a stop fade out
    [SerializeField]
    private BaseParticle[] openParticles;

    /// <summary>
    /// Endpoints computed once in Awake. They are world positions when the door has a Rigidbody and
    /// local positions otherwise.
    /// </summary>
    private Vector3 doorClosedPosition;
    private Vector3 doorOpenPosition;
    private HawkNetworkBehaviour networkBehaviour;
    private HawkNetworkObject networkObject;
    /// <summary>
    /// SetMoving compares against this so the RPC is only sent on a real change.
    /// </summary>
    private bool bMoving = false; // replicated to clients

    private bool bPendOpening = false; // if true we have received a pending action to open the door when the door is triggered
    /// <summary>
    /// Set by every accepted OpenDoor or CloseDoor call and cleared when a move finishes. When set,
    /// FixedUpdate re-checks bPendOpening on arrival and starts the opposite move if the door ended
    /// up in the other state.
    /// </summary>
    private bool bPending = false;
    /// <summary>
    /// Blocks OpenDoor only; CloseDoor still works while locked.
    /// </summary>
    private bool bIsLocked = false;

    // fmod
    private EventInstance loopSoundInstance;

    /// <summary>
    /// Handle of the running open/close coroutine. It is stopped before a new one starts, so only
    /// the latest request's delay and SetMoving(true) apply.
    /// </summary>
    private Coroutine openCloseCoroutine;

    // rigidbody
    private Rigidbody doorRigidbody;

    private void Awake()
    {
        // event hookups
        if (detectionEvents != null)
        {
            foreach (ColliderTriggerEvent detectionEvent in detectionEvents)
            {
                detectionEvent.onTriggerEnter.AddListener(OnTriggerEntered);
                detectionEvent.onTriggerExit.AddListener(OnTriggerExited);
            }
        }

        if (door)
        {
            // A Rigidbody door is driven with MovePosition in world space, which is why the
            // direction goes through TransformDirection. Without one, localPosition is set
            // directly and closedDirection is used in the parent's space.
            doorRigidbody = door.GetComponent<Rigidbody>();
            if (doorRigidbody)
            {
                if (!bIsOpen)
                {
                    doorClosedPosition = doorRigidbody.position;
                    // Example: closed at (0,0,0), closedDirection (0,0,1) on an unrotated door and
                    // openDistance 1.5 give an open point at (0,0,1.5).
                    doorOpenPosition = doorClosedPosition + doorRigidbody.transform.TransformDirection(closedDirection) * openDistance;
                }
                else
                {
                    doorOpenPosition = doorRigidbody.position;
                    doorClosedPosition = doorOpenPosition - doorRigidbody.transform.TransformDirection(closedDirection) * openDistance;
                }
            }
            else
            {
                if (!bIsOpen)
                {
                    doorClosedPosition = door.localPosition;
                    doorOpenPosition = doorClosedPosition + (closedDirection * openDistance);
                }
                else
                {
                    doorOpenPosition = door.localPosition;
                    doorClosedPosition = doorOpenPosition - (closedDirection * openDistance);
                }
            }
        }

        // Network callbacks come from the nearest HawkNetworkBehaviour on this object or a parent.
        // Until NetworkStart runs, networkObject stays null and every server-only method returns
        // early.
        networkBehaviour = gameObject.GetComponentElseParent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            networkBehaviour.networkStart.AddCallback(NetworkStart);
            networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
        }

        // When a BuyableHouseLock sits on the same object, its lock events drive Lock and Unlock.
        BuyableHouseLock houseLock = GetComponent<BuyableHouseLock>();
        if(houseLock)
        {
            houseLock.onLocked += Lock;
            houseLock.onUnlocked += Unlock;
        }
    }

    /// <summary>
    /// Ids filled in by RegisterRPCs and used by every SendRPC in this class.
    /// </summary>
    private byte RPC_CLIENT_SET_MOVING;
    private byte RPC_CLIENT_SET_OPEN;
    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_SET_MOVING = networkObject.RegisterRPC(ClientSetMoving);
        RPC_CLIENT_SET_OPEN = networkObject.RegisterRPC(ClientSetOpen);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void OnDestroy()
    {
        // Releases the loop sound if the door is destroyed mid-move, since SetMoving_Internal only
        // releases it when moving stops.
        if(loopSoundInstance.isValid())
        {
            loopSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            loopSoundInstance.release();
        }
    }

    /// <summary>
    /// Distinct GameObjects currently inside any trigger; a GameObject with several colliders is
    /// listed once.
    /// </summary>
    private List<GameObject> objectsInTrigger = new List<GameObject>();

    [SerializeField]
    private float openDistance = 1.5f;
    [SerializeField]
    private bool bUseDetection = true;
    /// <summary>
    /// Direction of travel from closed to open, scaled by openDistance.
    /// </summary>
    [SerializeField]
    private Vector3 closedDirection = Vector3.forward;

    [SerializeField]
    private float doorSpeed = 1;
    /// <summary>
    /// Fraction of the current move, 0 at its start and 1 at its end; 1 means at rest. On the
    /// server, the first FixedUpdate after network start reaches 1 or more at once, places the door
    /// on the endpoint matching bIsOpen and disables the component.
    /// </summary>
    private float progress = 1;
    /// <summary>
    /// Runs only while enabled: the open/close coroutines enable it and it disables itself on
    /// arrival. Clients return without moving the door.
    /// </summary>
    private void FixedUpdate()
    {
        if(networkObject == null)
        {
            return;
        }

        if(networkObject.IsServer())
        {
            // update doors
            progress += Time.fixedDeltaTime * doorSpeed;

            // Vector3.Lerp clamps progress above 1, so the final step lands exactly on the target
            // endpoint.
            if (doorRigidbody)
            {
                if (bIsOpen)
                {
                    doorRigidbody.MovePosition(Vector3.Lerp(doorClosedPosition, doorOpenPosition, progress));
                }
                else
                {
                    doorRigidbody.MovePosition(Vector3.Lerp(doorOpenPosition, doorClosedPosition, progress));
                }
            }
            else
            {
                if (bIsOpen)
                {
                    door.localPosition = Vector3.Lerp(doorClosedPosition, doorOpenPosition, progress);
                }
                else
                {
                    door.localPosition = Vector3.Lerp(doorOpenPosition, doorClosedPosition, progress);
                }
            }

            // check finish
            if (progress >= 1)
            {
                // Disabling stops FixedUpdate until the next move. SetMoving(false) broadcasts the
                // stop and plays the stop sound.
                enabled = false;
                SetMoving(false);

                // Replays the last request. Example: with bWaitTillDoorHasFinishedMoving set, a
                // CloseDoor during an opening only records bPendOpening = false, and here the now
                // open door is closed. bPending is cleared after the call because OpenDoor and
                // CloseDoor set it again.
                if (bPending)
                {
                    if (bPendOpening)
                    {
                        if (!IsOpen())
                        {
                            OpenDoor();
                        }
                    }
                    else
                    {
                        if (IsOpen())
                        {
                            CloseDoor();
                        }
                    }
                    // pend finish
                    bPending = false;
                }
            }
        }
    }

    /// <summary>
    /// Locking only blocks OpenDoor. The door closes here only if bUseDetection is on; otherwise it
    /// stays in its current state.
    /// </summary>
    public void Lock()
    {
        bIsLocked = true;
        // close door to trigger any closing effects
        OnLastTriggerExited();
    }

    /// <summary>
    /// Objects that entered while locked were still recorded in objectsInTrigger, so they reopen
    /// the door here.
    /// </summary>
    public void Unlock()
    {
        bIsLocked = false;
        // if there are any objects in the trigger open the door
        if (objectsInTrigger.Count > 0)
        {
            OnFirstTriggerEntered();
        }
    }

    /// <summary>
    /// Detection-driven opening and closing are skipped when bUseDetection is off; Set, Toggle and
    /// ToggleDoor still work.
    /// </summary>
    private void OnFirstTriggerEntered()
    {
        if (bUseDetection)
        {
            OpenDoor();
        }
    }

    private void OnLastTriggerExited()
    {
        if (bUseDetection)
        {
            CloseDoor();
        }
    }

    public void ToggleDoor()
    {
        if (IsOpen())
        {
            CloseDoor();
        }
        else
        {
            OpenDoor();
        }
    }

    /// <summary>
    /// Server only. Records the request, then either leaves it for FixedUpdate to replay when
    /// waiting on the current move, or restarts the open coroutine immediately.
    /// </summary>
    public void OpenDoor()
    {
        if (this.networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        if (bIsLocked)
        {
            return;
        }

        if (bIsOpen)
        {
            // Already open: drops a close still pending from the move.
            bPendOpening = true;
            return;
        }

        bPendOpening = true;
        bPending = true;

        // enabled doubles as the move-in-progress flag, so this defers the request to
        // FixedUpdate's arrival check.
        if (bWaitTillDoorHasFinishedMoving && enabled)
        {
            return;
        }

        // Stopping the previous coroutine drops its pending delay and SetMoving(true). The new
        // coroutine flips progress from wherever the old move reached.
        if(openCloseCoroutine != null)
        {
            StopCoroutine(openCloseCoroutine);
        }

        openCloseCoroutine = StartCoroutine(OpenEnumerator());
    }

    /// <summary>
    /// Mirror of OpenDoor but not blocked by the lock. A close request for an already closed door
    /// returns without touching the pending flags.
    /// </summary>
    public void CloseDoor()
    {
        if (this.networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        if (!bIsOpen)
        {
            return;
        }

        bPendOpening = false;
        bPending = true;

        if (bWaitTillDoorHasFinishedMoving && enabled)
        {
            return;
        }

        if (openCloseCoroutine != null)
        {
            StopCoroutine(openCloseCoroutine);
        }

        openCloseCoroutine = StartCoroutine(CloseEnumerator());
    }

    // update and move door to open position
    private IEnumerator OpenEnumerator()
    {
        // send rpc to let everyone know we're about to open the door
        networkObject.SendRPC(RPC_CLIENT_SET_OPEN, RPCRecievers.All, bIsOpen = true);

        enabled = true; // update
        // Reversing keeps the door in place. Example: closing at progress 0.3 flips to 0.7, and
        // Lerp(closed, open, 0.7) is the same point as Lerp(open, closed, 0.3). From rest (1) it
        // gives 0, the start of a full move.
        progress = 1f - progress; // reflip for moving 0:1 or 1:0 respectively

        yield return new WaitForSeconds(openDelay);

        // If the move ended during the delay, FixedUpdate has already disabled the component, so
        // the moving state is not raised after the fact.
        if (enabled)
        {
            SetMoving(true);
        }
    }

    private IEnumerator CloseEnumerator()
    {
        // The assignment inside the call updates bIsOpen before the payload is sent, so
        // FixedUpdate lerps toward closed from its next step.
        networkObject.SendRPC(RPC_CLIENT_SET_OPEN, RPCRecievers.All, bIsOpen = false);

        enabled = true; // update
        progress = 1f - progress; // flip around for closing

        yield return new WaitForSeconds(closeDelay);

        if (enabled)
        {
            SetMoving(true);
        }
    }

    /// <summary>
    /// Routes to OpenDoor or CloseDoor, so it inherits their server-only and lock checks.
    /// </summary>
    public override void Set(bool bValue)
    {
        if(bValue)
        {
            OpenDoor();
        }
        else
        {
            CloseDoor();
        }
    }

    public override void Toggle()
    {
        Set(!IsOpen());
    }

    /// <summary>
    /// Based on progress, so it reflects the last started move and not requests still pending.
    /// </summary>
    public bool HasFinished()
    {
        return progress >= 1f;
    }

    private void OnTriggerEntered(ColliderTriggerEvent triggetEvent, Collider collider)
    {
        // The layer filter runs before the duplicate check and IsAllowedToOpen, so ignored layers
        // never reach the list.
        if (HawkMathUtils.IsInLayerMask(collider.gameObject.layer, allowedMask) == false)
        {
            return;
        }

        // Colliders of an already listed GameObject are ignored, so only an object's first entry
        // counts.
        if (!objectsInTrigger.Contains(collider.gameObject))
        {
            if (!IsAllowedToOpen(collider))
            {
                return;
            }

            objectsInTrigger.Add(collider.gameObject);

            // open door if this has been triggered to open when it is locked will do nothing
            if (objectsInTrigger.Count == 1)
            {
                OnFirstTriggerEntered();
            }
        }
    }

    private void OnTriggerExited(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if (HawkMathUtils.IsInLayerMask(collider.gameObject.layer, allowedMask) == false)
        {
            return;
        }

        if (!IsAllowedToOpen(collider))
        {
            return;
        }

        // remove all objects from list like objects that have been deleted or player exited
        bool bRemoved = objectsInTrigger.RemoveAll(x => !x || x == collider.gameObject) > 0;
        // bRemoved is also true when only destroyed entries were pruned, so any allowed exit can
        // close the door once the list empties.
        if (bRemoved)
        {
            // close door if this is the last object and has been triggered to close this will do nothing
            if (objectsInTrigger.Count == 0)
            {
                OnLastTriggerExited();
            }
        }
    }

    /// <summary>
    /// The server skips this because SetMoving already applied the state locally.
    /// </summary>
    private void ClientSetMoving(HawkNetReader reader, HawkRPCInfo info)
    {
        if(networkObject.IsServer())
        {
            return;
        }

        SetMoving_Internal(reader.ReadBoolean());
    }

    /// <summary>
    /// Sent to All, so the server also runs the pre-open/pre-close callbacks, sound and particles.
    /// These fire when a move is requested, before any delay.
    /// </summary>
    private void ClientSetOpen(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bOpen = reader.ReadBoolean();
        if(bOpen)
        {
            onPreOpen?.Invoke();

            // sound
            if(!string.IsNullOrEmpty(openSoundStr))
            {
                RuntimeManager.PlayOneShot(openSoundStr, transform.position);
            }

            if(openParticles != null)
            {
                for (int i = 0; i < openParticles.Length; i++)
                {
                    openParticles[i].Play();
                }
            }
        }
        else
        {
            onPreClose?.Invoke();

            if (!string.IsNullOrEmpty(closeSoundStr))
            {
                RuntimeManager.PlayOneShot(closeSoundStr, transform.position);
            }
        }
    }

    /// <summary>
    /// Invoked on every peer from SetMoving_Internal with the new moving state.
    /// </summary>
    public Action<bool> onMovingChanged;
    public Action onPreOpen;
    public Action onPreClose;

    /// <summary>
    /// Server entry point for the moving flag. It skips unchanged values (so no duplicate RPC or
    /// stop sound), sends to other peers, then applies locally.
    /// </summary>
    private void SetMoving(bool bMoving)
    {
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        if (this.bMoving == bMoving)
        {
            // no need to update
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_MOVING, RPCRecievers.Others, bMoving);
        SetMoving_Internal(bMoving);
    }

    private void SetMoving_Internal(bool bMoving)
    {
        this.bMoving = bMoving;
        if(this.bMoving)
        {
            // Only one loop instance exists at a time. It is placed at the door's position when
            // created and does not follow the door.
            if(!loopSoundInstance.isValid() && !string.IsNullOrEmpty(loopSoundStr))
            {
                loopSoundInstance = RuntimeManager.CreateInstance(loopSoundStr); // custom looping door sound
                loopSoundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position)); // non attached sound
                loopSoundInstance.start();
            }
        }
        else
        {
            if (loopSoundInstance.isValid())
            {
                // Either lets the event play its end section through the cue or fades it out.
                // release then clearHandle make isValid false, so the next move creates a fresh
                // instance.
                if(bLoopTriggerCue)
                {
                    loopSoundInstance.triggerCue();
                }
                else
                {
                    loopSoundInstance.stop(STOP_MODE.ALLOWFADEOUT);
                }
                loopSoundInstance.release();
                loopSoundInstance.clearHandle();
            }

            // The stop sound plays on each transition to not moving, on every peer.
            if (!string.IsNullOrEmpty(stopSoundStr))
            {
                RuntimeManager.PlayOneShot(stopSoundStr, transform.position);
            }
        }

        onMovingChanged?.Invoke(bMoving);
    }

    public bool IsOpen()
    {
        return bIsOpen;
    }
}
