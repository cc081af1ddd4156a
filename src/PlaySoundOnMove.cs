/*
 * Networked version that plays an attached FMOD sound while a held object is moving. The component
 * starts disabled. Grabbing enables it, which lets FixedUpdate run, and the first grab also runs
 * Setup. Setup hooks the DynamicObject's network callbacks so this component gets its network
 * object and RPC id. On the server, FixedUpdate checks the speed after each randomized interval
 * and sends an unreliable RPC, and every peer plays the sound in ClientPlaySound. Releasing
 * disables the component once no hands remain.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class PlaySoundOnMove : HawkNetworkSubBehaviour, IGrabInteract
{
    /// <summary>
    /// Each wait is drawn with Random.Range from these two bounds.
    /// </summary>
    private const float IntervalMax = 0.5f;
    private const float IntervalMin = 1.0f;
    private const float ImpactVelocity = 1.0f;

    private byte RPC_CLIENT_PLAY_SOUND = 0;

    [SerializeField][EventRef]
    private string sound;
    [SerializeField]
    private bool bIgnoreImpactOnChildren = true;

    /// <summary>
    /// Holding hands; the count decides whether the component stays enabled.
    /// </summary>
    private List<RagdollHandJoint> grabbingHands = new List<RagdollHandJoint>();

    private new Rigidbody rigidbody;
    private float time;
    private float interval;

    private bool bSetup;

    /// <summary>
    /// Disabled so FixedUpdate does no work until someone grabs the object.
    /// </summary>
    private void Awake()
    {
        // Disabled by default
        enabled = false;
    }

    private void Setup()
    {
        if (bSetup)
        {
            return;
        }
        bSetup = true;

        // The first interval is drawn here; FixedUpdate draws a new one after each check.
        interval = Random.Range(IntervalMin, IntervalMax);

        rigidbody = GetComponent<Rigidbody>();

        DynamicObject dynamicObject = GetComponent<DynamicObject>();
        if (dynamicObject)
        {
            // The network callbacks are hooked only on the first grab; until networkObject is set,
            // FixedUpdate returns early.
            dynamicObject.networkStart.AddCallback(NetworkStart);
            dynamicObject.registerRPCs.AddCallback(RegisterRPCs);
        }

        // Stops the object's own child colliders from colliding with each other, as in
        // PlayImpactOnMove.
        if (bIgnoreImpactOnChildren)
        {
            Collider[] childColliders = GetComponentsInChildren<Collider>();
            for (int i = 0; i < childColliders.Length; i++)
            {
                for (int j = 0; j < childColliders.Length; j++)
                {
                    Physics.IgnoreCollision(childColliders[i], childColliders[j]);
                }
            }
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_SOUND = networkObject.RegisterRPC(ClientPlaySound);
    }

    private void FixedUpdate()
    {
        // Server does movement calculations
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // time starts at 0, so the first check runs as soon as the drawn interval has passed in
        // game time.
        if (Time.time - time >= interval)
        {
            // Set a new time interval each update
            interval = Random.Range(IntervalMin, IntervalMax);
            time = Time.time;

            if (rigidbody.velocity.magnitude >= ImpactVelocity)
            {
                // The sound is cosmetic, so it uses the unreliable channel.
                networkObject.SendRPCUnreliable(RPC_CLIENT_PLAY_SOUND, RPCRecievers.All);
            }
        }
    }

    private void ClientPlaySound(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(sound))
        {
            // The sound is attached to this object, so it follows it as it moves; an empty event
            // path plays nothing.
            RuntimeManager.PlayOneShotAttached(sound, gameObject);
        }
    }

    public void SetSound(string sound)
    {
        this.sound = sound;
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        // Duplicates are kept, so two grabs by the same hand need two releases.
        grabbingHands.Add(handJoint);

        // Enable fixed update
        enabled = true;

        // Setup for dynamic objects
        Setup();
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        grabbingHands.Remove(handJoint);

        // The component stays enabled while any hand remains in the list.
        enabled = grabbingHands.Count > 0;
    }

    public bool IsGrabable()
    {
        return true;
    }
}
