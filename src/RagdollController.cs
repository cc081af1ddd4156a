/*
 * Switches a networked player between active ragdoll, where joints follow animation targets, and
 * limp ragdoll, and tracks a knocked-out state that shows a spinning effect above the head.
 * Ragdoll, Knockout, Wakeup and the server-only hip check all change state through
 * SetIsActiveRagdoll. That method broadcasts the flag by RPC, applies it locally and stops or
 * restarts every joint targeter. Clients apply the received flag through the same internal setter
 * and drop stale packets by timestamp. knockoutTime is shared: Ragdoll, Knockout and Wakeup all
 * stamp it, and both the knockout cooldown and the wakeup delay are measured from it.
 */
using HawkNetworking;
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class RagdollController : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Raised with the new value each time the flag is applied; on clients it fires even when the
    /// received value equals the current one.
    /// </summary>
    public Action<RagdollController, bool> onSetActiveRagdollChanged;

    public Action onServerRagdoll;
    public Action onServerKnockout;
    public Action onServerWakeup;

    /// <summary>
    /// RPC ids assigned in RegisterRPCs, which must run before any SendRPC in this class uses them.
    /// </summary>
    byte RPC_CLIENT_RAGDOLLCONTROLLER_KNOCKOUT_EFFECT_STATE;
    byte RPC_CLIENT_SET_IS_RAGDOLL;

    /// <summary>
    /// Seconds after the knockoutTime stamp before a non-forced Wakeup can succeed.
    /// </summary>
    private const float KnockoutTime = 2.0f;
    /// <summary>
    /// Seconds after the knockoutTime stamp during which Knockout calls are ignored.
    /// </summary>
    private const float KnockoutWait = 0.5f;
    /// <summary>
    /// Spin rate of the knockout effect in degrees per second.
    /// </summary>
    private const float KnockoutEffectSpeed = 150.0f;

    [SerializeField] 
    GameObject knockoutEffect;
    [SerializeField]
    Transform headCenterTransform;

    RagdollAnimTarget hipRagdollTarget;
    RagdollAnimTarget[] ragdollJointTargeters;

    /// <summary>
    /// Starts false so the first SetIsActiveRagdoll call broadcasts even when its value matches the
    /// default true.
    /// </summary>
    bool bInitalStartup = false;
    bool bIsActiveRagdoll = true;
    /// <summary>
    /// While set, Knockout and SetIsActiveRagdoll return early, which freezes the current ragdoll
    /// state.
    /// </summary>
    bool bLockRagdollState = false;
    /// <summary>
    /// A Time.time stamp, not a duration.
    /// </summary>
    float knockoutTime;
    bool bKnockedout;

    /// <summary>
    /// Vertical offset measured once from the scene layout, so the effect keeps the same height
    /// above the head while it follows it.
    /// </summary>
    float knockoutEffectDistance;

    PlayerCharacter playerCharacter;
    PlayerBody playerBody;

    RagdollHandJoint leftHand;
    RagdollHandJoint rightHand;

    /// <summary>
    /// Last accepted network timesteps, one per RPC; starting at 0 means the first stamp above 0 is
    /// applied.
    /// </summary>
    private ulong previousRagdollStamp = 0;
    private ulong previousKnockoutStamp = 0;

    void Awake()
	{
        playerCharacter = GetComponent<PlayerCharacter>();
        ragdollJointTargeters = GetComponentsInChildren<RagdollAnimTarget>();

        SetKnockoutEffectActive(false);

        if (headCenterTransform)
        {
            knockoutEffectDistance = knockoutEffect.transform.position.y - headCenterTransform.position.y;
        }
    }

    void Start()
    {
        if (playerCharacter)
        {
            playerBody = playerCharacter.GetPlayerBody();
        }

        if (playerBody)
        {
            hipRagdollTarget = playerBody.GetComponent<RagdollAnimTarget>();
            leftHand = playerBody.GetLeftHand();
            rightHand = playerBody.GetRightHand();

            if (leftHand)
            {
                leftHand.onGrabbed += OnGrabbed;
                leftHand.onUngrabbed += OnUngrabbed;
            }

            if (rightHand)
            {
                rightHand.onGrabbed += OnGrabbed;
                rightHand.onUngrabbed += OnUngrabbed;
            }
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_RAGDOLLCONTROLLER_KNOCKOUT_EFFECT_STATE = networkObject.RegisterRPC(ClientKnockoutEffectState);
        RPC_CLIENT_SET_IS_RAGDOLL = networkObject.RegisterRPC(ClientSetIsRagdoll);
    }

    void Update()
	{
        UpdateKnockoutEffect();

        // Hip targeting and airborne ragdolling are decided only on the server, and clients follow
        // through the ragdoll RPC.
        if (networkObject != null && networkObject.IsServer())
        {
            CheckHipTarget();
        }
    }

    void CheckHipTarget()
    {
        if (!leftHand || !rightHand)
        {
            return;
        }

        // True when neither hand grabs, or when both hands report IsGrabbingNonPlayerMoveable. For
        // example, if only the left hand grabs, the first term is false, so the hip keeps
        // targeting unless both hands pass the second check.
        bool bNotGrabbing = false;
        bNotGrabbing |= !leftHand.IsGrabbing() && !rightHand.IsGrabbing();
        bNotGrabbing |= leftHand.IsGrabbingNonPlayerMoveable() && rightHand.IsGrabbingNonPlayerMoveable();

        if (bNotGrabbing)
        {
            hipRagdollTarget?.StopTargeting();
        }
        else
        {
            hipRagdollTarget?.StartTargeting();
        }

        // An active player who holds nothing that keeps the hip targeting and is off the ground
        // goes limp.
        if (bNotGrabbing && IsActiveRagdoll() && playerCharacter)
        {
            PlayerCharacterMovement playerCharacterMovement = playerCharacter.GetPlayerCharacterMovement();
            if (playerCharacterMovement && !playerCharacterMovement.IsGrounded())
            {
                Ragdoll();
            }
        }
    }

    void UpdateKnockoutEffect()
    {
        if (!knockoutEffect || !knockoutEffect.activeSelf)
        {
            return;
        }

        if (headCenterTransform)
        {
            // Re-placed every frame to follow the head; at 150 degrees per second and 60 fps the
            // effect turns 2.5 degrees per frame.
            knockoutEffect.transform.position = headCenterTransform.position + Vector3.up * knockoutEffectDistance;
            knockoutEffect.transform.Rotate(Vector3.up, Time.deltaTime * KnockoutEffectSpeed);
        }
    }


    void ForceRagdollAnimToStopTargeting()
    {
        // Each targeter is locked with this object as the owner, and the start path unlocks with
        // the same owner before restarting it.
        foreach (RagdollAnimTarget ragdollJointTargeter in ragdollJointTargeters)
        {
            ragdollJointTargeter.StopTargeting();
            ragdollJointTargeter.LockTarget(this);
        }
    }

    void ForceRagdollAnimToStartTargeting()
    {
        foreach (RagdollAnimTarget ragdollJointTargeter in ragdollJointTargeters)
        {
            ragdollJointTargeter.UnlockTarget(this);
            ragdollJointTargeter.StartTargeting();
        }
    }

    public void Ragdoll()
    {
        SetIsActiveRagdoll(false);
        // The stamp is set even when the lock makes SetIsActiveRagdoll return early.
        knockoutTime = Time.time;
    }

    public void Knockout()
    {
        if (bLockRagdollState)
        {
            return;
        }

        //Obvious skip check
        if (Time.time - knockoutTime < KnockoutWait)
        {
            return;
        }

        // Repeat calls while already knocked out do not restamp knockoutTime, so they do not
        // extend the wakeup delay.
        if (!bKnockedout)
        {
            bKnockedout = true;

            knockoutTime = Time.time;
            SetKnockoutEffectActive(true);
            SetIsActiveRagdoll(false);

            onServerKnockout?.Invoke();
        }
    }

    public void Wakeup(bool bForce = false)
    {
        if (!playerCharacter)
        {
            return;
        }

        // Already active, so there is nothing to wake from.
        if (IsActiveRagdoll())
        {
            return;
        }
        
        // A forced call can always wake; otherwise the player must be grounded or nearly
        // motionless.
        bool bCanWake = bForce;

        PlayerCharacterMovement playerCharacterMovement = playerCharacter.GetPlayerCharacterMovement();

        //Get up logic (check)
        if (playerCharacterMovement)
        {
            bCanWake |= playerCharacterMovement.IsGrounded();
        }

        // Like the grounded check above, this line runs only when playerCharacterMovement
        // exists.
        if (!bCanWake && playerCharacterMovement)
        {
            bCanWake |= playerCharacterMovement.IsVelocityApproximatelyZero();
        }

        if (bCanWake)
        {
            // For example, knocked out at t=10, a grounded Wakeup at t=11.5 fails (1.5 < 2) and
            // one at t=12.1 succeeds; a forced call skips the wait.
            if (bForce || (Time.time - knockoutTime) > KnockoutTime)
            {
                SetIsActiveRagdoll(true);

                // Restamped so that a Knockout within 0.5 seconds of waking is ignored.
                knockoutTime = Time.time;

                // A plain Ragdoll leaves bKnockedout false, so onServerWakeup is raised only when
                // waking from a knockout.
                if (bKnockedout)
                {
                    SetKnockoutEffectActive(false);
                    bKnockedout = false;

                    onServerWakeup?.Invoke();
                }
            }
        }
    }

    void OnGrabbed(GameObject grabbedObject)
    {
    }

    void OnUngrabbed(GameObject ungrabbedObject)
    {
    }

    void SetIsActiveRagdoll(bool bIsActiveRagdoll)
    {
        if (bLockRagdollState)
        {
            return;
        }

        // Skips unchanged values after the first call, which avoids resending the RPC and
        // retoggling every targeter.
        if (this.bIsActiveRagdoll != bIsActiveRagdoll || !bInitalStartup)
        {
            bInitalStartup = true;

            // Sent to ALL, but ClientSetIsRagdoll drops the server's own copy through its IsServer
            // check, and the next line applies the state locally. Arguments are the timestep, then
            // the flag, which is the order the handler reads them.
            networkObject.SendRPC(RPC_CLIENT_SET_IS_RAGDOLL, true, HawkNetworking.RPCRecievers.ALL, HawkNetworkManager.DefaultInstance.GetTimestep(), bIsActiveRagdoll);

            SetIsActiveRagdoll_Internal(bIsActiveRagdoll);

            if (bIsActiveRagdoll)
            {
                ForceRagdollAnimToStartTargeting();
            }
            else
            {
                ForceRagdollAnimToStopTargeting();
                onServerRagdoll?.Invoke();
            }

            // Both hands reset pointing on every real state change, in either direction.
            leftHand?.ResetPointing();
            rightHand?.ResetPointing();
        }
    }

    void SetIsActiveRagdoll_Internal(bool bIsActiveRagdoll)
    {
        this.bIsActiveRagdoll = bIsActiveRagdoll;

        onSetActiveRagdollChanged?.Invoke(this, bIsActiveRagdoll);
    }



    void SetKnockoutEffectActive(bool bActive)
    {
        if (!knockoutEffect)
        {
            return;
        }

        // Only real changes toggle the object or send the RPC.
        if (knockoutEffect.activeSelf != bActive)
        {
            knockoutEffect.SetActive(bActive);

            //Tell clients
            if (networkObject != null && networkObject.IsServer())
            {
                networkObject.SendRPC(RPC_CLIENT_RAGDOLLCONTROLLER_KNOCKOUT_EFFECT_STATE, RPCRecievers.OTHERS, HawkNetworkManager.DefaultInstance.GetTimestep(), bActive);
            }
        }
    }

    public bool IsActiveRagdoll()
    {
        return bIsActiveRagdoll;
    }

    public void LockRagdollState()
    {
        bLockRagdollState = true;
    }

    public void UnlockRagdollState()
    {
        bLockRagdollState = false;
    }

    /// <summary>
    /// Returns the raw stamp from the last Ragdoll, Knockout or Wakeup, not the time elapsed since
    /// it.
    /// </summary>
    public float GetTimeSinceWakeup()
    { 
        return knockoutTime;
    }

    #region IsKnockedout
    public bool IsKnockedout()
    {
        return bKnockedout;
    }
    #endregion

    #region RPCs
    private void ClientSetIsRagdoll(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied this state directly in SetIsActiveRagdoll.
        if (networkObject.IsServer())
            return;

        ulong newStamp = reader.ReadUInt64();
        // Using >= also drops duplicate stamps: with a previous stamp of 40, stamps 39 and 40 are
        // ignored and 41 is accepted.
        if (previousRagdollStamp >= newStamp)
            return; // Ignore if an earlier update is received
        previousRagdollStamp = newStamp;

        bool newIsActiveRagdoll = reader.ReadBoolean();
        SetIsActiveRagdoll_Internal(newIsActiveRagdoll);
    }

    private void ClientKnockoutEffectState(HawkNetReader reader, HawkRPCInfo info)
    {
        // No server check is made here; the server sends this RPC with RPCRecievers.OTHERS, not
        // the ALL used for the ragdoll flag.
        ulong newStamp = reader.ReadUInt64();
        if (previousKnockoutStamp >= newStamp)
            return; // Ignore if an earlier update is received
        previousKnockoutStamp = newStamp;

        SetKnockoutEffectActive(reader.ReadBoolean());
    }
    #endregion
}
