/*
 * Pushes any networked object whose colliders touch the slide's child trigger volumes down the
 * slide, ragdolls players riding it, and plays a sliding sound attached to each rider. Trigger
 * events from every child ColliderTriggerStay feed one record per rider, keyed by its network
 * behaviour. Enter either starts the sound or raises a collider count, exit lowers the count and
 * queues the rider, and Update stops queued riders in periodic sweeps. The server also relays
 * start and stop by network ID so other peers play the same sound; each peer still runs the
 * triggers itself, so starting is guarded against duplicates.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;
using FMODUnity;
using FMOD.Studio;

// Warning: This must the attached to an object that is the parent for all colliders in it
[DisallowMultipleComponent]
public class WaterSlide : StaticObject
{
    /// <summary>
    /// Applied along each trigger's forward axis every physics step, before gravity is added.
    /// </summary>
    private const float WaterSpeed = 20f;
    private const string SlidingSound = "event:/Objects/Objects_WaterSlide_Sliding";

    private byte RPC_CLIENT_PLAY_SLIDING_SOUND;
    private byte RPC_CLIENT_STOP_SLIDING_SOUND;

    /// <summary>
    /// Each rider's record holds its FMOD instance and how many of this slide's triggers it is
    /// touching; PlaySlidingSound checks for a key here so it never starts a second sound for the
    /// same rider.
    /// </summary>
    private Dictionary<HawkNetworkBehaviour, WaterSlideInstance> slidingInstances = new Dictionary<HawkNetworkBehaviour, WaterSlideInstance>();
    /// <summary>
    /// Riders whose count dropped to zero on exit are held here until the next Update sweep rather
    /// than stopped at once.
    /// </summary>
    private List<WaterSlideInstance> pendStop = new List<WaterSlideInstance>();

    /// <summary>
    /// Time.time of the last pendStop sweep.
    /// </summary>
    private float time = 0;

    protected override void Awake()
    {
        base.Awake();

        // Apply collider trigger stay to whole object
        ColliderTriggerStay[] colliderStays = GetComponentsInChildren<ColliderTriggerStay>();
        // All child triggers report to the same handlers, so a rider overlapping several triggers
        // is tracked as one record with a collider count; only children present at Awake are
        // hooked up.
        foreach (ColliderTriggerStay colliderStay in colliderStays)
        {
            colliderStay.onTriggerEnter += OnColliderTriggerEnter;
            colliderStay.onTriggerExit += OnColliderTriggerExit;
            colliderStay.onTriggerStay += OnColliderTriggerStay;
        }
    }
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_SLIDING_SOUND = networkObject.RegisterRPC(ClientPlaySlidingSound);
        RPC_CLIENT_STOP_SLIDING_SOUND = networkObject.RegisterRPC(ClientStopSlidingSound);
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Uses IMMEDIATE, unlike the fade-out in StopSlidingSound, and releases every remaining
        // instance so none outlives the slide.
        foreach (KeyValuePair<HawkNetworkBehaviour, WaterSlideInstance> entry in slidingInstances)
        {
            entry.Value.soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            entry.Value.soundInstance.release();
        }
    }
    private void Update()
    {
        // Sweeps at most every 0.3 seconds; e.g. with the last sweep at 10.0, a rider that exits
        // at 10.05 is stopped on the first frame at or after 10.3.
        if (Time.time - time >= 0.3f)
        {
            time = Time.time;

            // Entries whose behaviour is already destroyed are skipped; the list is cleared either
            // way.
            for (int i = pendStop.Count - 1; i >= 0; i--)
            {
                 if (pendStop[i].colliderCount <= 0 && pendStop[i].networkBehaviour)
                {
                    StopSlidingSound(pendStop[i].networkBehaviour);
                }
            }
            pendStop.Clear();
        }
    }
    private void OnColliderTriggerEnter(ColliderTriggerStay triggerStay, Collider collider)
    {
        HawkNetworkBehaviour networkBehaviour = collider.GetComponentInParent<HawkNetworkBehaviour>();
        // A network object is required because the sound is relayed by its network ID and tied to
        // its destroy event.
        if (networkBehaviour && networkBehaviour.networkObject != null)
        {
            WaterSlideInstance instance;
            // The first collider starts the sound, which sets the count to 1; later colliders of a
            // rider already sliding only raise the count.
            if (slidingInstances.TryGetValue(networkBehaviour, out instance))
            {
                instance.colliderCount += 1;
                slidingInstances[networkBehaviour] = instance;
            }
            else
            {
                PlaySlidingSound(networkBehaviour);
            }
        }
    }
    private void OnColliderTriggerExit(ColliderTriggerStay triggerStay, Collider collider)
    {
        HawkNetworkBehaviour networkBehaviour = collider.GetComponentInParent<HawkNetworkBehaviour>();
        if (networkBehaviour && networkBehaviour.networkObject != null)
        {
            WaterSlideInstance instance;
            // Exits from objects that were never recorded, such as ones without a rigidbody, are
            // ignored.
            if (slidingInstances.TryGetValue(networkBehaviour, out instance))
            {
                instance.colliderCount -= 1;

                // This allows it to play even if the player is still in the other collider
                if (instance.colliderCount <= 0)
                {
                    pendStop.Add(instance);
                }
            }
        }
    }
    /// <summary>
    /// Runs per collider per physics step, so a rider with several colliders inside has its
    /// velocity overwritten with the same value several times.
    /// </summary>
    private void OnColliderTriggerStay(ColliderTriggerStay triggerStay, Collider collider)
    {
        HawkNetworkBehaviour networkBehaviour = collider.GetComponentInParent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            Rigidbody rigidbody = networkBehaviour.GetComponentInChildren<Rigidbody>();
            if (rigidbody)
            {
                // Velocity is replaced, not added to; e.g. with forward (0,0,1) and gravity
                // (0,-9.81,0) the rider moves at (0,-9.81,20) whatever its previous speed.
                rigidbody.velocity = (triggerStay.transform.forward * WaterSpeed) + Physics.gravity;

                // Force ragdoll
                PlayerCharacter otherPlayer = collider.GetComponentInParent<PlayerCharacter>();
                if (otherPlayer)
                {
                    RagdollController otherRagdoll = otherPlayer.GetRagdollController();
                    if (otherRagdoll)
                    {
                        otherRagdoll.Ragdoll();
                    }
                }
            }
        }
    }
    private void PlaySlidingSound(HawkNetworkBehaviour networkBehaviour)
    {
        if (slidingInstances.ContainsKey(networkBehaviour))
        {
            // Already sliding
            return;
        }

        // Without a rigidbody nothing is recorded locally, but the server still relays the play
        // RPC below.
        Rigidbody myRigidbody = networkBehaviour.GetComponentInChildren<Rigidbody>();
        if (myRigidbody)
        {
            // Hooking the rider's destroy event makes sure its sound is stopped and impact sounds
            // are restored if it vanishes mid-slide.
            networkBehaviour.networkObject.onDestroy.AddCallback(OnNetworkBehaviourDestroyed);

            // Play
            EventInstance instance = RuntimeManager.CreateInstance(SlidingSound);
            RuntimeManager.AttachInstanceToGameObject(instance, myRigidbody.transform, myRigidbody);
            instance.start();

            WaterSlideInstance slideInstance = new WaterSlideInstance();
            slideInstance.colliderCount = 1;
            slideInstance.soundInstance = instance;
            slideInstance.networkBehaviour = networkBehaviour;
            slidingInstances.Add(networkBehaviour, slideInstance);

            // Impact sounds stay muted while sliding and are turned back on in StopSlidingSound.
            PlayerCharacterSound playerSound = networkBehaviour.GetComponent<PlayerCharacterSound>();
            if (playerSound)
            {
                playerSound.SetAllowImpactSound(false);
            }
        }

        // Only the server relays, and only to the other peers, so clients receiving the RPC never
        // send it on.
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_PLAY_SLIDING_SOUND, RPCRecievers.Others, networkBehaviour.networkObject.GetNetworkID());
        }
    }
    private void StopSlidingSound(HawkNetworkBehaviour networkBehaviour)
    {
        WaterSlideInstance instance;
        if (slidingInstances.TryGetValue(networkBehaviour, out instance))
        {
            instance.soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            instance.soundInstance.release();

            slidingInstances.Remove(networkBehaviour);
        }

        // Impact sounds are re-enabled even when no record was found.
        PlayerCharacterSound playerSound = networkBehaviour.GetComponent<PlayerCharacterSound>();
        if (playerSound)
        {
            playerSound.SetAllowImpactSound(true);
        }

        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_STOP_SLIDING_SOUND, RPCRecievers.Others, networkBehaviour.networkObject.GetNetworkID());
        }
    }
    private void OnNetworkBehaviourDestroyed(HawkNetworkObject networkObject)
    {
        HawkNetworkBehaviour networkBehaviour = networkObject.GetNetworkBehaviour();
        if (networkBehaviour)
        {
            StopSlidingSound(networkBehaviour);
        }
    }
    private void ClientPlaySlidingSound(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server has already run this itself before sending, so it ignores the message.
        if (networkObject.IsServer())
        {
            return;
        }

        // Reads the single ID written by SendRPC; if this peer cannot find the rider, the message
        // is dropped.
        uint netID = reader.ReadUInt32();
        HawkNetworkBehaviour networkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(netID);
        if (networkBehaviour)
        {
            PlaySlidingSound(networkBehaviour);
        }
    }
    private void ClientStopSlidingSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        uint netID = reader.ReadUInt32();
        HawkNetworkBehaviour networkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(netID);
        if (networkBehaviour)
        {
            StopSlidingSound(networkBehaviour);
        }
    }
}
