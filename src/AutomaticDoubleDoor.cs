/*
 * Slides two door halves apart in opposite directions, and only the server decides when they move.
 * Trigger listeners count admitted objects; the first arrival calls OpenDoors and the last
 * departure calls CloseDoors. Each of those starts a coroutine that broadcasts the open state by
 * RPC for sounds and particles, waits its delay and then enables the component. Being enabled lets
 * FixedUpdate interpolate the halves until progress reaches 1; it then disables itself and carries
 * out any request recorded meanwhile. Moving-state changes go to other peers, which drive the
 * looping sound and onMovingChanged.
 */
using FMODUnity;
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class AutomaticDoubleDoor : AutomaticDoor
{
    [SerializeField] private float openDistance = 1.5f;
    [SerializeField] private bool bUseDetection = true;

    [SerializeField] private ColliderTriggerEvent[] detectionEvents;
    [SerializeField] private Transform leftDoor;
    [SerializeField] private Transform rightDoor;
    [SerializeField] private LayerMask allowedMask;

    //I assume that the doors are aligned towards the Z+ axis
    [SerializeField] private Vector3 closedDirection = Vector3.forward;
    [SerializeField] private bool bWaitTillDoorHasFinishedMoving = false;
    /// <summary>
    /// Starting state; Awake uses it to decide whether the current positions are the closed or the
    /// open ones, and afterwards it holds the latest requested state rather than the halves' actual
    /// position.
    /// </summary>
    [SerializeField] private bool bIsOpen;
    [SerializeField] private float openDelay;
    [SerializeField] private float closeDelay;

    [SerializeField, EventRef, Tooltip("When door is opening (Should be a oneshot)")] private string openSoundStr;
    [SerializeField, EventRef, Tooltip("When door is closing (Should be a oneshot)")] private string closeSoundStr;
    [SerializeField, EventRef, Tooltip("When door has stopped moving (Should be a oneshot)")] private string stopSoundStr;
    [SerializeField, EventRef, Tooltip("When door is moving (Should be a looping sound)")] private string loopSoundStr;

    [SerializeField] private bool bLoopTriggerCue;

    /// <summary>
    /// Progress per second; at 1 a full travel takes one second, at 2 half a second.
    /// </summary>
    [SerializeField] private float doorSpeed = 1;

    [SerializeField] private BaseParticle[] openParticles;

    public Action<bool> onMovingChanged;
    public Action onPreOpen;
    public Action onPreClose;

    private Vector3 leftDoorClosedPosition;
    private Vector3 rightDoorClosedPosition;
    private Vector3 leftDoorOpenPosition;
    private Vector3 rightDoorOpenPosition;

    /// <summary>
    /// Admitted game objects inside any detection trigger; the door opens when this goes from empty
    /// to one entry and closes when it returns to empty.
    /// </summary>
    private List<GameObject> objectsInTrigger = new List<GameObject>();

    private HawkNetworking.HawkNetworkBehaviour networkBehaviour;
    private HawkNetworking.HawkNetworkObject networkObject;

    /// <summary>
    /// Last moving state sent or received; SetMoving uses it to send each change only once.
    /// </summary>
    private bool bMoving;

    private void Awake()
    {
        if (detectionEvents != null)
        {
            foreach (var detectionEvent in detectionEvents)
            {
                detectionEvent.onTriggerEnter.AddListener(OnTriggerEntered);
                detectionEvent.onTriggerExit.AddListener(OnTriggerExited);
            }
        }

        if (leftDoor && rightDoor)
        {
            if (!bIsOpen)
            {
                leftDoorClosedPosition = leftDoor.localPosition;
                rightDoorClosedPosition = rightDoor.localPosition;

                // Example: closedDirection (0,0,1) and openDistance 1.5 place the left half's open
                // position 1.5 units toward -Z and the right half's 1.5 units toward +Z of their
                // closed positions.
                leftDoorOpenPosition = leftDoorClosedPosition + -closedDirection * openDistance;
                rightDoorOpenPosition = rightDoorClosedPosition + closedDirection * openDistance;
            }
            else
            {
                leftDoorOpenPosition = leftDoor.localPosition;
                rightDoorOpenPosition = rightDoor.localPosition;

                // When starting open, the closed positions are found by moving each half back the
                // same distance toward the other.
                leftDoorClosedPosition = leftDoorOpenPosition + closedDirection * openDistance;
                rightDoorClosedPosition = rightDoorOpenPosition + -closedDirection * openDistance;
            }
        }

        // The network object comes through callbacks on this or a parent behaviour; until
        // NetworkStart runs, networkObject stays null and every server-side action here returns
        // early.
        networkBehaviour = gameObject.GetComponentElseParent<HawkNetworking.HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            networkBehaviour.networkStart.AddCallback(NetworkStart);
            networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
        }

        BuyableHouseLock buyableHouseLock = GetComponent<BuyableHouseLock>();
        if (buyableHouseLock)
        {
            buyableHouseLock.onLocked += Lock;
            buyableHouseLock.onUnlocked += Unlock;
        }
    }

    private byte RPC_CLIENT_SET_MOVING;
    private byte RPC_CLIENT_SET_OPEN;
    private void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        RPC_CLIENT_SET_MOVING = networkObject.RegisterRPC(ClientSetMoving);
        RPC_CLIENT_SET_OPEN = networkObject.RegisterRPC(ClientSetOpen);
    }

    private void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    /// <summary>
    /// Fraction of the current travel from 0 to 1; starting at 1 means at rest.
    /// </summary>
    private float progress = 1;
    private void OnDestroy()
    {
        if (loopSoundInstance.isValid())
        {
            // Frees a loop that is still playing when the door is destroyed.
            loopSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            loopSoundInstance.release();
        }
    }

    void FixedUpdate()
    {
        if (networkObject == null)
        {
            return;
        }

        if (networkObject.IsServer())
        {
            // Vector3.Lerp clamps progress to 1, so overshooting on the last step lands exactly on
            // the end position.
            progress += Time.fixedDeltaTime * doorSpeed;

            if (bIsOpen)
            {
                leftDoor.localPosition = Vector3.Lerp(leftDoorClosedPosition, leftDoorOpenPosition, progress);
                rightDoor.localPosition = Vector3.Lerp(rightDoorClosedPosition, rightDoorOpenPosition, progress);
            }
            else
            {
                leftDoor.localPosition = Vector3.Lerp(leftDoorOpenPosition, leftDoorClosedPosition, progress);
                rightDoor.localPosition = Vector3.Lerp(rightDoorOpenPosition, rightDoorClosedPosition, progress);
            }
            if (progress >= 1)
            {
                // Disabling the component stops FixedUpdate until a coroutine enables it again, so
                // enabled doubles as the in-motion flag that OpenDoors and CloseDoors check when
                // bWaitTillDoorHasFinishedMoving is set.
                enabled = false;
                SetMoving(false);

                // A request recorded during the motion runs now, but only if it would change the
                // state; an open recorded while the door was opening finds IsOpen true and does
                // nothing.
                if (bPending)
                {
                    if (bPendOpening)
                    {
                        if (!IsOpen())
                        {
                            OpenDoors();
                        }
                    }
                    else
                    {
                        if (IsOpen())
                        {
                            CloseDoors();
                        }
                    }

                    bPending = false;
                }
            }
        }
    }

    private bool bIsLocked = false;
    public void Lock()
    {
        bIsLocked = true;
        // Closes through the detection path, so this only closes when bUseDetection is set;
        // tracked objects stay in the list so Unlock can reopen for them.
        OnLastTriggerExited();
    }

    public void Unlock()
    {
        bIsLocked = false;

        if (objectsInTrigger.Count > 0)
        {
            OnFirstTriggerEntered();
        }
    }

    private void OnFirstTriggerEntered()
    {
        if(bUseDetection)
        {
            OpenDoors();
        }
    }

    private void OnLastTriggerExited()
    {
        if(bUseDetection)
        {
            CloseDoors();
        }
    }

    public void ToggleDoor()
    {
        if (IsOpen())
        {
            CloseDoors();
        }
        else
        {
            OpenDoors();
        }
    }

    public void OpenDoors()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // The lock blocks only opening; CloseDoors has no such check, which is what lets Lock
        // close the door.
        if(bIsLocked)
        {
            return;
        }

        if(bIsOpen)
        {
            // Already open: drops a close that is still pending or waiting on its delay.
            bPendOpening = true;
            if (bCloseQueued)
            {
                StopCoroutine(openCloseCoroutine);
                bCloseQueued = false;
            }
            return;
        }

        // Also recorded as pending, so when bWaitTillDoorHasFinishedMoving defers the request,
        // FixedUpdate replays it at the end of the current travel.
        bPendOpening = true;
        bPending = true;

        // With bWaitTillDoorHasFinishedMoving set, a request made while the halves move waits for
        // FixedUpdate instead of interrupting the motion.
        if(bWaitTillDoorHasFinishedMoving && enabled)
        {
            return;
        }

        // A new coroutine replaces any earlier one, so only the latest request's delay runs.
        if (openCloseCoroutine != null)
        {
            StopCoroutine(openCloseCoroutine);
        }

        openCloseCoroutine = StartCoroutine(OpenCloseDoorsDelayed());
    }

    public void CloseDoors()
    {
        if (networkObject == null || !networkObject.IsServer())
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

        // Marks the close as cancellable until its delay passes; OpenDoors checks this flag while
        // bIsOpen is still true.
        bCloseQueued = true;
        openCloseCoroutine = StartCoroutine(CloseDoorsDelayed());
    }

    bool bPendOpening = false;
    bool bPending = false;
    bool bCloseQueued = false;

    Coroutine openCloseCoroutine;
    IEnumerator<YieldInstruction> OpenCloseDoorsDelayed()
    {
        // The open RPC goes out and bIsOpen flips before the delay, so effects and IsOpen change
        // at once while movement waits for openDelay.
        networkObject.SendRPC(RPC_CLIENT_SET_OPEN, HawkNetworking.RPCRecievers.Everyone, true);
        bIsOpen = true;

        // Reversing mid-travel keeps the halves in place: closing at progress 0.3 leaves them 70%
        // open, and 1 - 0.3 = 0.7 starts the opening lerp at that same 70%.
        progress = 1 - progress;

        yield return new WaitForSeconds(openDelay);

        // Enabling the component lets FixedUpdate start moving the halves.
        enabled = true;
        SetMoving(true);

    }

    IEnumerator<YieldInstruction> CloseDoorsDelayed()
    {
        // The close effects play at once, but bIsOpen stays true until closeDelay passes, so an
        // OpenDoors call during the delay can still cancel the close.
        networkObject.SendRPC(RPC_CLIENT_SET_OPEN, HawkNetworking.RPCRecievers.Everyone, false);

        yield return new WaitForSeconds(closeDelay);

        bCloseQueued = false;

        bIsOpen = false;

        enabled = true;

        progress = 1 - progress;
        SetMoving(true);
    }

    /// <summary>
    /// Returns if the door has finished moving
    /// </summary>
    public bool HasFinished()
    {
        // True at rest, including before any movement; progress can pass 1 on the last step.
        return progress >= 1;
    }

    private void OnTriggerEntered(ColliderTriggerEvent triggetEvent, Collider collider)
    {
        if (!HawkMathUtils.IsInLayerMask(collider.gameObject.layer, allowedMask))
        {
            return;
        }

        if (!objectsInTrigger.Contains(collider.gameObject))
        {
            // The filter is checked only for objects not already inside, so each object is tested
            // once on entry.
            if(!IsAllowedToOpen(collider))
            {
                return;
            }

            objectsInTrigger.Add(collider.gameObject);
            if (objectsInTrigger.Count == 1)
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

        if(!IsAllowedToOpen(collider))
        {
            return;
        }

        // Also drops entries whose objects were destroyed, which Unity's bool conversion treats as
        // false, so a destroyed object cannot keep the door open.
        if (objectsInTrigger.RemoveAll(x => !x || x == collider.gameObject) > 0)
        {
            if (objectsInTrigger.Count == 0)
            {
                OnLastTriggerExited();
            }
        }
    }

    private void ClientSetMoving(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        bool bValue = reader.ReadBoolean();
        SetMoving_Internal(bValue);
    }

    public override void Set(bool bValue)
    {
        if (bValue)
        {
            OpenDoors();
        }
        else
        {
            CloseDoors();
        }
    }

    public override void Toggle()
    {
        Set(!IsOpen());
    }

    private FMOD.Studio.EventInstance loopSoundInstance = new FMOD.Studio.EventInstance();
    private void SetMoving(bool bMoving)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Skipping repeats means each change sends one RPC and plays the stop sound once.
        if (this.bMoving == bMoving)
        {
            return;
        }

        // Others is used because the server applies the change itself on the next line.
        networkObject.SendRPC(RPC_CLIENT_SET_MOVING, HawkNetworking.RPCRecievers.Others, bMoving);
        SetMoving_Internal(bMoving);
    }

    private void SetMoving_Internal(bool bMoving)
    {
        this.bMoving = bMoving;

        if (bMoving)
        {
            // A default EventInstance has no handle, so isValid is false until CreateInstance
            // runs; the check keeps a second loop from starting.
            if (!loopSoundInstance.isValid() && !string.IsNullOrEmpty(loopSoundStr))
            {
                loopSoundInstance = FMODUnity.RuntimeManager.CreateInstance(loopSoundStr);
                loopSoundInstance.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(transform.position));
                loopSoundInstance.start();
            }
        }
        else
        {
            if (loopSoundInstance.isValid())
            {
                if (bLoopTriggerCue)
                {
                    // triggerCue lets the looping event move past its sustain point and end on its
                    // own instead of being cut off.
                    loopSoundInstance.triggerCue();
                }
                else
                {
                    loopSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                }
                loopSoundInstance.release();
                // Clearing the handle makes isValid false, so the next start creates a fresh
                // instance.
                loopSoundInstance.clearHandle();
            }

            if (!string.IsNullOrEmpty(stopSoundStr))
            {
                FMODUnity.RuntimeManager.PlayOneShot(stopSoundStr, transform.position);
            }
        }

        // Runs on every peer that applies the change, the server included.
        onMovingChanged?.Invoke(bMoving);
    }

    private void ClientSetOpen(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        // Unlike ClientSetMoving there is no server check, so open and close effects play on any
        // peer that receives this RPC.
        bool bNewOpen = reader.ReadBoolean();
        if (bNewOpen)
        {
            onPreOpen?.Invoke();

            if (!string.IsNullOrEmpty(openSoundStr))
            {
                FMODUnity.RuntimeManager.PlayOneShot(openSoundStr, transform.position);
            }

            if (openParticles != null)
            {
                //Play open particles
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
                FMODUnity.RuntimeManager.PlayOneShot(closeSoundStr, transform.position);
            }
        }
    }


    public bool IsOpen()
    {
        return bIsOpen;
    }
}
