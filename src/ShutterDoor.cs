/*
 * Rolls a shutter by animating its local Y scale between closedYScale and openYScale. The server's
 * ServerSetShutterOpen only broadcasts the target. Every receiver, including the server, sets
 * bIsOpen in ClientSetOpen and starts a coroutine that moves the scale each frame, reverses if
 * bIsOpen changes mid-move, and ends at the target. A sound runs with the coroutine; disabling the
 * object stops both and marks the move to resume on enable. When the enclosing WorldDynamicObject
 * is replaced on the server, state and scale are copied to the new shutter.
 */
using UnityEngine;
using HawkNetworking;
using System.Collections;

using FMODUnity;
using FMOD.Studio;

[DisallowMultipleComponent]
[RequireComponent(typeof(MeshFilter))]
public class ShutterDoor : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_SET_OPEN;

    [SerializeField]
    private float shutterSpeed = 1.5f;
    [SerializeField]
    private float closedYScale = 1f;
    [SerializeField]
    private float openYScale;

    private bool bIsOpen;

    [SerializeField]
    [EventRef]
    private string sound = "event:/Objects/Objects_RollerShutter";
    private EventInstance soundInstance;

    #region Networking
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_OPEN = networkObject.RegisterRPC(ClientSetOpen);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        // The y scale is truncated to an int before comparing. Example: 0.4 becomes 0 and counts
        // as open only when openYScale is 0.
        bIsOpen = ((int)transform.localScale.y) == openYScale; // snap

        WorldDynamicObject worldDynamicObject = GetComponentInParent<WorldDynamicObject>();
        if(worldDynamicObject)
        {
            worldDynamicObject.onReplacement += OnReplacement;
        }
    }

    private void OnReplacement(HawkNetworkObject replacementObject)
    {
        // Copying runs only when the replacement is on the server side.
        if (replacementObject.IsServer())
        {
            HawkNetworkBehaviour networkBehaviour = replacementObject.GetNetworkBehaviour();
            if (networkBehaviour)
            {
                ShutterDoor replacementShutterDoor = networkBehaviour.GetComponentInChildren<ShutterDoor>();
                if (replacementShutterDoor)
                {
                    replacementShutterDoor.Set(this);
                }
            }
        }
    }
    #endregion

    #region Updatin
    private Coroutine updaeCoroutine;

    private IEnumerator UpdateEnumerator()
    {
        bool bIsFinished = false;

        // Creates the sound only if none is running. It is attached to this transform, so it
        // follows the shutter.
        if (!soundInstance.isValid())
        {
            soundInstance = RuntimeManager.CreateInstance(sound);
            RuntimeManager.AttachInstanceToGameObject(soundInstance, transform, rigidbody: null);
            soundInstance.start();
        }

        while (!bIsFinished)
        {
            // Yielding first means the scale changes from the next frame on. bIsOpen is re-read
            // each pass, so a new target set by ClientSetOpen mid-move reverses the shutter
            // without a restart.
            yield return null;

            if (!bIsOpen)
            {
                Vector3 scale = transform.localScale;

                // MoveTowards never overshoots, so the scale lands on the target and this check
                // then ends the loop.
                bool reachedClosedScale = Mathf.Approximately(scale.y, closedYScale);
                if(reachedClosedScale)
                {
                    bIsFinished = true; // exit loop
                }
                else
                {
                    scale.y = Mathf.MoveTowards(scale.y, closedYScale, shutterSpeed * Time.deltaTime);
                    transform.localScale = scale;
                }
            }
            else
            {
                Vector3 scale = transform.localScale;

                bool reachedOpenScale = Mathf.Approximately(scale.y, openYScale);
                if (reachedOpenScale)
                {
                    bIsFinished = true; // exit loop
                }
                else
                {
                    scale.y = Mathf.MoveTowards(scale.y, openYScale, shutterSpeed * Time.deltaTime);
                    transform.localScale = scale;
                }
            }
        }

        if (soundInstance.isValid())
        {
            // The cue lets the sound play its ending. FMOD releases the instance once it stops,
            // and clearHandle makes isValid false for the next move.
            soundInstance.triggerCue();
            soundInstance.release(); // ok since not parameters removed
            soundInstance.clearHandle();
        }

        // Clearing the handle makes IsMoving false and lets ClientSetOpen start a new coroutine.
        updaeCoroutine = null;
    }

    #endregion
    #region Helpers

    public void ToggleDoor()
    {
        if (!HawkNetworkManager.DefaultInstance.IsServer())
        {
            return;
        }

        ServerSetShutterOpen(!bIsOpen);
    }

    public void ServerSetShutterOpen(bool bIsOpen)
    {
        // bIsOpen only changes when the RPC is received in ClientSetOpen, not here.
        if(this.bIsOpen == bIsOpen)
        {
            // already this value...
            return;
        }

        // we can only replicate after net start
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        // can't start coroutine on object that is inactive
        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        // Sent to clients and locally, so the server also runs ClientSetOpen to set bIsOpen and
        // start the move.
        networkObject.SendRPC(RPC_CLIENT_SET_OPEN, true, RPCRecievers.Clients | RPCRecievers.Local, bIsOpen);
    }

    private void Set(ShutterDoor shutter)
    {
        // server doesn't replicate to clients on this level
        // their shutters are already in sync
        if (!HawkNetworkManager.DefaultInstance.IsServer())
        {
            return;
        }

        if (shutter)
        {
            bIsOpen = shutter.bIsOpen; // act like this door was just opened

            // I.E. Instance Object had this objects local scale
            transform.localScale = shutter.transform.localScale;
            // Restarts the move from the copied scale so the new shutter finishes the remaining
            // travel.
            updaeCoroutine = StartCoroutine(UpdateEnumerator());
        }
    }

    public bool IsMoving()
    {
        // Non-null only while the move coroutine runs; the coroutine's end and OnDisable clear it.
        return updaeCoroutine != null;
    }

    public bool IsOpen()
    {
        return bIsOpen;
    }

    public bool IsClosed()
    {
        return !bIsOpen;
    }
    #endregion

    #region Clean-up
    private bool bResumeOnEnable;

    /// <summary>
    /// Restarts a move that OnDisable cut short; UpdateEnumerator creates a new sound instance for
    /// it.
    /// </summary>
    private void OnEnable()
    {
        if (bResumeOnEnable)
        {
            bResumeOnEnable = false;
            updaeCoroutine = StartCoroutine(UpdateEnumerator());
        }
    }

    private void OnDisable()
    {
        if (updaeCoroutine != null)
        {
            // Unity stops coroutines on deactivation; finish the move when re-enabled.
            updaeCoroutine = null;
            bResumeOnEnable = true;
        }

        // The sound is stopped at once and released; a resumed move creates a new one.
        if (soundInstance.isValid())
        {
            soundInstance.stop(STOP_MODE.IMMEDIATE);
            soundInstance.release();
            soundInstance.clearHandle();
        }
    }

    private void OnDestroy()
    {
        if (soundInstance.isValid())
        {
            soundInstance.stop(STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }
    #endregion

    private void ClientSetOpen(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only messages from the host are applied; others are dropped before the payload is read.
        if(!info.sender.IsHost)
        {
            return;
        }

        bIsOpen = reader.ReadBoolean();

        // A running coroutine picks up the new bIsOpen itself, so at most one is started here.
        if(updaeCoroutine == null)
        {
            updaeCoroutine = StartCoroutine(UpdateEnumerator());
        }
    }
}
