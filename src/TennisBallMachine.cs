/*
 * Runs a server-driven ball launcher. Run starts a coroutine that, for a fixed period, spawns
 * tennis balls through the limit spawner at a set interval and launches each one along the spawn
 * transform's forward axis. Clients learn whether the machine is running through an on/off RPC
 * that starts or ends a looping idle sound. Each shot sends an unreliable RPC that plays a
 * one-shot fire sound on every peer. The button set is switched off during a run and back on when
 * it ends, and runningCoroutine stops a second Run from overlapping the first.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using UnityEngine;

public class TennisBallMachine : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_PLAY_FIRE_SOUND;
    private byte RPC_CLIENT_SET_ON;

    [SerializeField] private GameObject tennisBallPrefab;
    [SerializeField] private Transform spawnTransform;
    [SerializeField] private DynamicObjectLimitSpawner limitSpawner;

    [SerializeField] private float forceMin = 10f;
    [SerializeField] private float forceMax = 13f;
    /// <summary>
    /// Used as the number of seconds between shots: with 2 and a turnOffTime of 10, shots land
    /// roughly 2, 4, 6, 8 and 10 seconds after the run begins.
    /// </summary>
    [SerializeField] private float shootingPerSecond = 2f;
    [SerializeField] private float turnOffTime = 10f;

    [SerializeField] private TouchButtonSet buttonSet;

    [SerializeField][EventRef] private string fireSound;
    [SerializeField][EventRef] private string idleSound;

    private Coroutine runningCoroutine = null;
    private FMOD.Studio.EventInstance idleInstance;

    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_FIRE_SOUND = networkObject.RegisterRPC(ClientPlayFireSound);
        RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // The handle is valid only between an on and the matching off, so a machine destroyed
        // mid-run stops its idle loop at once instead of leaving it playing.
        if (idleInstance.isValid())
        {
            idleInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            idleInstance.release();
        }
    }

    public void Run()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // A non-null coroutine means a run is in progress, so further presses are ignored until
        // the coroutine clears it at the end.
        if (runningCoroutine == null)
        {
            if (buttonSet)
            {
                buttonSet.SetOn(false, true, true);
            }

            runningCoroutine = StartCoroutine(RunningEnumerator());
        }
    }

    IEnumerator RunningEnumerator()
    {
        if (!spawnTransform ||
            !tennisBallPrefab ||
            !limitSpawner)
        {
            yield break;
        }
        
        // Starting shootTime at the current time delays the first shot by one full interval
        // instead of firing at once.
        float shootTime = Time.time;

        float time = Time.time;

        // Sent buffered so that players who join mid-run also start the idle sound.
        networkObject.SendRPC(RPC_CLIENT_SET_ON, true, RPCRecievers.All, true);

        while (Time.time - time <= turnOffTime)
        {
            yield return null;

            if (Time.time - shootTime >= shootingPerSecond)
            {
                shootTime = Time.time;
                limitSpawner.ServerSpawn(tennisBallPrefab, (dynamicObject) =>
                {
                    if (dynamicObject)
                    {
                        Rigidbody rigidbody = dynamicObject.GetRigidbody();
                        if (rigidbody)
                        {
                            // Speed is picked per ball from forceMin to forceMax (10 to 13 by
                            // default) and assigned directly as velocity rather than applied as a
                            // force.
                            rigidbody.velocity = spawnTransform.forward * Random.Range(forceMin, forceMax);
                        }
                    }

                    networkObject.SendRPCUnreliable(RPC_CLIENT_PLAY_FIRE_SOUND, RPCRecievers.All);
                }, spawnTransform.position, spawnTransform.rotation);
            }
        }

        networkObject.SendRPC(RPC_CLIENT_SET_ON, true, RPCRecievers.All, false);
        // Clearing the buffer drops both the on and the off calls, so later joiners receive
        // neither and hear no idle loop.
        networkObject.ClearBuffered(RPC_CLIENT_SET_ON);
        runningCoroutine = null;

        if (buttonSet)
        {
            buttonSet.SetOn(true, true, true);
        }
    }

    private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bOn = reader.ReadBoolean();

        if (bOn)
        {
            if (!idleInstance.isValid())
            {
                idleInstance = RuntimeManager.CreateInstance(idleSound);
                idleInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
                idleInstance.start();
            }
        }
        else
        {
            if (idleInstance.isValid())
            {
                // Triggering the cue lets the idle event play on past its sustain point rather
                // than cutting it off; release and clearHandle then invalidate the handle, so the
                // next on creates a fresh instance.
                idleInstance.triggerCue();
                idleInstance.release();
                idleInstance.clearHandle();
            }
        }
    }

    private void ClientPlayFireSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(fireSound))
        {
            RuntimeManager.PlayOneShot(fireSound, transform.position);
        }
    }
}
