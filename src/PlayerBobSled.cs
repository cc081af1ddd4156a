/*
 * Knocks players off a moving sled. While the sled is enabled as a dynamic object, a coroutine
 * samples its displacement every 0.1 s of fixed time. It feeds the local motion and a ground check
 * to the sled sound, and ragdolls every grabbing player when the sled first crosses the fast
 * threshold. Grab and release events from GrabStat subscribe and unsubscribe each grabber's server
 * wakeup event. So when a grabber gets up while the sled is still fast, all grabbers are ragdolled
 * again, and anyone who grabs a fast sled is ragdolled at once.
 */
using System.Collections;
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(GrabStat))]
public class PlayerBobSled : HawkNetworkSubBehaviour, IDynamicObjectEnable
{
    /// <summary>
    /// Threshold on squared displacement per sample, not on speed: with samples 0.1 s apart, 3
    /// means a move of at least about 1.73 units, roughly 17.3 units per second.
    /// </summary>
    private const float Moving = 3f;
    private const float Interval = 0.1f;

    private GrabStat grabStat;
    
    [SerializeField]
    private Transform groundCheckTransform;
    [SerializeField]
    private float groundCheckRadius = 1f;

    [SerializeField]
    private new Rigidbody rigidbody;

    private Coroutine fixedUpdateCoroutine;

    private bool bIsMovingFast;

    private PlayerBobSledSound sledSound;

    /// <summary>
    /// Shared by every sled and filled once in NetworkStart; the default value 0 is taken to mean
    /// it has not been built yet.
    /// </summary>
    private static int GroundMask;
    
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        grabStat = GetComponent<GrabStat>();
        sledSound = GetComponent<PlayerBobSledSound>();
        grabStat.onGrab += OnGrab;
        grabStat.onRelease += OnRelease;

        if (GroundMask == default)
        {
            GroundMask = LayerMask.GetMask("Terrain", "World", "Default", "Building");
        }
    }

    /// <summary>
    /// Runs OnRelease for every hand still holding the sled so their wakeup handlers are
    /// unsubscribed before the sled goes away.
    /// </summary>
    private void OnDestroy()
    {
        if (grabStat)
        {
            foreach (RagdollHandJoint joint in grabStat.GetGrabbingHands())
            {
                OnRelease(joint.GetPlayerCharacter(), joint);
            }
        }
    }

    private IEnumerator FixedUpdateCoroutine()
    {
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
        float time = Time.fixedTime;
        Vector3 previousPosition = transform.position;
        // Each run starts as slow, so the first fast sample after enabling counts as a rising edge
        // and ragdolls the grabbers.
        bIsMovingFast = false;
        
        while (true)
        {
            yield return fixedUpdate;
            
            // Samples once at least Interval of fixed time has passed, so the displacement covers
            // that whole span, not a single physics step.
            if (Time.fixedTime - time >= Interval)
            {
                time = Time.fixedTime;
                Vector3 currentPosition = transform.position;
                // Previous minus current, so this vector points opposite to travel; the z sign is
                // flipped again when handed to the sound.
                Vector3 difference = previousPosition - currentPosition;
                float speedSquared = difference.sqrMagnitude;
                Vector3 localVelocity = transform.InverseTransformVector(difference);
                previousPosition = currentPosition;
                
                bool bWasMovingFast = bIsMovingFast;
                bIsMovingFast = speedSquared >= Moving;

                bool bIsGrounded = Physics.CheckSphere(groundCheckTransform.position, groundCheckRadius, GroundMask, QueryTriggerInteraction.Ignore);
                // Ragdolls only on the slow-to-fast transition; while the sled stays fast, only
                // OnGrab and OnPlayerWakeup knock players down.
                if (bWasMovingFast != bIsMovingFast && bIsMovingFast)
                {
                    ForceAllGrabbersRagdoll();
                }

                sledSound.UpdateSpeed(-localVelocity.z, localVelocity.x, bIsGrounded);
            }
        }
    }

    /// <summary>
    /// Subscribes to the grabber's server wakeup so they can be knocked down again later, and
    /// ragdolls them at once if the sled is already fast.
    /// </summary>
    private void OnGrab(PlayerCharacter playerCharacter, RagdollHandJoint handJoint)
    {
        RagdollController ragdollController = playerCharacter.GetRagdollController();
        if (ragdollController)
        {
            ragdollController.onServerWakeup += OnPlayerWakeup;
        }

        if (bIsMovingFast)
        {
            ForceGrabberRagdoll(playerCharacter, handJoint);
        }
    }

    private void OnRelease(PlayerCharacter playerCharacter, RagdollHandJoint handJoint)
    {
        if (playerCharacter != null)
        {
            RagdollController ragdollController = playerCharacter.GetRagdollController();
            if (ragdollController)
            {
                ragdollController.onServerWakeup -= OnPlayerWakeup;
            }
        }
    }

    private void OnPlayerWakeup()
    {
        if (bIsMovingFast)
        {
            ForceAllGrabbersRagdoll();
        }
    }

    private void ForceAllGrabbersRagdoll()
    {
        foreach (RagdollHandJoint joint in grabStat.GetGrabbingHands())
        {
            ForceGrabberRagdoll(joint.GetPlayerCharacter(), joint);
        }
    }

    private void ForceGrabberRagdoll(PlayerCharacter playerCharacter, RagdollHandJoint handJoint)
    {
        if (playerCharacter)
        {
            RagdollController ragdollController = playerCharacter.GetRagdollController();
            if (ragdollController)
            {
                ragdollController.Ragdoll();
            }
        }
    }

    /// <summary>
    /// Stops any running sampler first so only one coroutine runs, then starts the engine sound and
    /// a fresh sampler.
    /// </summary>
    public void EnableDynamicObject()
    {
        if (fixedUpdateCoroutine != null)
        {
            StopCoroutine(fixedUpdateCoroutine);
        }

        WorldDynamicObject dynamicObject = GetComponent<WorldDynamicObject>();
        if (dynamicObject)
        {
            dynamicObject.ForceReplacement();
        }
        
        sledSound.TurnEngineOn();

        fixedUpdateCoroutine = StartCoroutine(FixedUpdateCoroutine());
    }

    /// <summary>
    /// Nulling the handle lets a later Enable start cleanly; the engine sound is switched off
    /// either way.
    /// </summary>
    public void DisableDynamicObject()
    {
        if (fixedUpdateCoroutine != null)
        {
            StopCoroutine(fixedUpdateCoroutine);
            fixedUpdateCoroutine = null;
        }
        
        sledSound.TurnEngineOff();
    }

    /// <summary>
    /// Enabling has to wait until NetworkStart has assigned a network object.
    /// </summary>
    public bool IsAllowedToEnableDynamicObject()
    {
        return networkObject != null;
    }

    private void OnDrawGizmosSelected()
    {
        if (groundCheckTransform)
        {
            Gizmos.color = Color.blue;
            Gizmos.DrawWireSphere(groundCheckTransform.position, groundCheckRadius);
        }
    }
}
