/*
 * Moves a physics platform around a loop of points on the server and drives its looping movement
 * sound on clients. When networking starts, the server runs a coroutine that moves the Rigidbody
 * toward the next point at a constant speed on each fixed step. It waits at points that ask for a
 * pause and wraps back to the first point. Around each pause the server sends a stop or start RPC
 * to the other clients. On start they create, attach and start the sound instance; on stop they
 * cue and release it.
 */
using System.Collections;
using UnityEngine;
using HawkNetworking;
using FMODUnity;

[RequireComponent(typeof(Rigidbody))]
public class MovingPlatform : HawkNetworkBehaviour
{
    [SerializeField] float speed = 5.0f;
    [SerializeField] MovingPlatformPoint[] points = null;
    [SerializeField] Transform soundTransform = null;
    [SerializeField] SoundRoomData soundRoom = default(SoundRoomData);
    [SerializeField, EventRef]
    string sound = null;

    /// <summary>
    /// Holds the running sound. Its handle is cleared on stop, so isValid shows whether a sound is
    /// playing.
    /// </summary>
    FMOD.Studio.EventInstance eventInstance;

    byte RPC_CLIENT_STARTSTOP_SOUND;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_STARTSTOP_SOUND = networkObject.RegisterRPC(ClientStartStopSound);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (networkObject.IsServer())
        {
            // Only the server runs the movement loop.
            StartCoroutine(ServerFixedUpdate());
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Just in case
        if (eventInstance.isValid())
        {
            // Stops at once because the object is going away, and releases the instance through
            // the sound room manager that created it.
            eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, eventInstance);
        }
    }

    IEnumerator ServerFixedUpdate()
    {
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
        // With one point or none there is nowhere to travel, so the coroutine ends immediately.
        if (points.Length > 1)
        {
            int index = 0;

            Rigidbody rigidbody = GetComponent<Rigidbody>();

            // The sound starts once before the first leg; after that it is stopped and restarted
            // only around pauses.
            networkObject.SendRPC(RPC_CLIENT_STARTSTOP_SOUND, true, RPCRecievers.ClientsExcludingServer, true);

            while (true)
            {
                MovingPlatformPoint pointData = points[index];

                // Move to the next point
                Vector3 startPos = rigidbody.position;
                // Leg duration is distance divided by speed, so 10 units at speed 5 takes 2
                // seconds. The distance is measured from the body's current position, so the first
                // leg starts wherever the platform was placed.
                float duration = (startPos - pointData.point.position).magnitude / speed;

                float startTime = Time.time;
                float t = 0.0f;
                while (t <= 1.0f)
                {
                    // Yields first, so every MovePosition happens on a physics step.
                    yield return fixedUpdate;

                    t = (Time.time - startTime) / duration;

                    // t can pass 1 on the last step. Vector3.Lerp clamps it, so the platform ends
                    // exactly on the point before the loop exits.
                    Vector3 lerp = Vector3.Lerp(startPos, pointData.point.position, t);
                    rigidbody.MovePosition(lerp);
                }

                // Points with no wait keep the sound running through them.
                if (pointData.waitForSeconds > 0.0f)
                {
                    networkObject.SendRPC(RPC_CLIENT_STARTSTOP_SOUND, true, RPCRecievers.ClientsExcludingServer, false);

                    startTime = Time.time;
                    while (Time.time - startTime < pointData.waitForSeconds)
                    {
                        yield return null;
                    }

                    networkObject.SendRPC(RPC_CLIENT_STARTSTOP_SOUND, true, RPCRecievers.ClientsExcludingServer, true);
                }

                ++index;
                if (index >= points.Length)
                {
                    index = 0;
                }
            }
        }

        yield break;
    }

    void ClientStartStopSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if (reader.ReadBoolean())
        {
            // A second start message while a sound exists is ignored, so instances do not stack.
            if (!string.IsNullOrEmpty(sound) && !eventInstance.isValid())
            {
                eventInstance = WobblySoundRoomManager.CreateInstance(soundRoom, sound);
                // Falls back to this object. The Rigidbody, if there is one, gives FMOD the
                // velocity for the attached instance.
                if (!soundTransform) { soundTransform = transform; }
                RuntimeManager.AttachInstanceToGameObject(eventInstance, soundTransform, soundTransform.GetComponent<Rigidbody>());
                eventInstance.start();
            }
        }
        else
        {
            if (eventInstance.isValid())
            {
                // triggerCue lets the event play its sustain-release ending instead of cutting
                // off. The handle is then released and cleared so the next start creates a fresh
                // instance.
                eventInstance.triggerCue();
                WobblySoundRoomManager.ReleaseInstance(soundRoom, eventInstance);
                eventInstance.clearHandle();
            }
        }
    }
}
