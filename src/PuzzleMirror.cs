/*
 * Rotatable mirror statue. Its rigidbody is kinematic except while grabbed. After the last release
 * it becomes kinematic again, and 2 s later the server sends its rotation to clients. FixedUpdate
 * starts a spin sound when the rotation changes and stops it once the mirror is still and at least
 * 0.5 s have passed since the sound started.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(GrabStat))]
[RequireComponent(typeof(Rigidbody))]
public class PuzzleMirror : HawkNetworkBehaviour
{
    [SerializeField]
    [EventRef]
    private string playOnMove = "event:/Objects/Temple/Objects_MirrorStatue_Spin";

    [SerializeField]
    private ReflectionProbe reflectionProbe;

    byte RPC_CLIENT_SYNC_ROTATION;

    private GrabStat grabStat;
    private Rigidbody rigidbody;
    private Quaternion previousRotation;
    private FMOD.Studio.EventInstance moveInstance;
    private float time;

    private Coroutine syncRotationCoroutine;

    protected override void Awake()
    {
        base.Awake();
        if (reflectionProbe)
        {
            // Unparented so the probe does not turn with the mirror; because it is no longer a
            // child, OnDestroy destroys it explicitly.
            reflectionProbe.transform.parent = null;
        }

        grabStat = GetComponent<GrabStat>();
        if (grabStat)
        {
            grabStat.onFirstGrab += OnFirstGrab;
            grabStat.onLastRelease += OnLastRelease;
        }

        rigidbody = GetComponent<Rigidbody>();
        if(rigidbody)
        {
            rigidbody.isKinematic = true;
            previousRotation = rigidbody.rotation;
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SYNC_ROTATION = networkObject.RegisterRPC(ClientSyncRotation);
    }

    private void FixedUpdate()
    {
        if(rigidbody == null)
        {
            return;
        }

        // Movement threshold is 0.1 degrees between the stored rotation and the current one.
        if (Quaternion.Angle(previousRotation, rigidbody.rotation) > 0.1f)
        {
            previousRotation = rigidbody.rotation;
            if (!moveInstance.isValid())
            {
                moveInstance = RuntimeManager.CreateInstance(playOnMove);
                RuntimeManager.AttachInstanceToGameObject(moveInstance, transform, rigidbody);
                moveInstance.start();
                // Stamps the sound's start, not the last movement. For example, a sound started at
                // t=3 stops on the first still step at or after t=3.5.
                time = Time.time;
            }
        }
        else
        {
            if (moveInstance.isValid() && Time.time - time >= 0.5f)
            {
                moveInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                moveInstance.release();
                // Clearing the handle makes isValid false, so the next movement creates a fresh
                // instance.
                moveInstance.clearHandle();
            }
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (reflectionProbe)
        {
            Destroy(reflectionProbe.gameObject);
        }

        if (moveInstance.isValid())
        {
            moveInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            moveInstance.release();
        }
    }

    private void OnLastRelease(PlayerCharacter playerCharacter, RagdollHandJoint handJoint)
    {
        if(rigidbody)
        {
            rigidbody.isKinematic = true;
        }

        // Restarting the timer means only the latest release syncs, 2 s after it.
        if(syncRotationCoroutine != null)
        {
            StopCoroutine(syncRotationCoroutine);
        }
        syncRotationCoroutine = StartCoroutine(NetworkCoroutine.Wait(2.0f, () =>
        {
            if (networkObject != null && networkObject.IsServer())
            {
                networkObject.SendRPC(RPC_CLIENT_SYNC_ROTATION, true, RPCRecievers.ToClientsNetworkObjects, transform.rotation);
            }
        }));
    }

    private void OnFirstGrab(PlayerCharacter playerCharacter, RagdollHandJoint handJoint)
    {
        if (rigidbody)
        {
            rigidbody.isKinematic = false;
        }
    }

    private void ClientSyncRotation(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server owns the true rotation and skips its own broadcast.
        if (networkObject.IsServer())
        {
            return;
        }

        transform.rotation = reader.ReadQuaternion();
    }
};
