/*
 * Drives a robot arm whose movement is animated on the server and copied onto a physics platform.
 * Set, which is also reached through IWobblySetBool, writes the "bUp" animator bool. Animation
 * events then start and stop a fixed-step coroutine that moves the rigidbody to the animated
 * transform, and ask every client to play the up and down sounds over RPC. Separately, each
 * instance listens to the on/off event of its button sets and starts or stops a looping idle sound
 * locally.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HawkNetworking;
using FMODUnity;
using FMOD.Studio;
using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(Animator))]
public class LabRobotArm : HawkNetworkBehaviour, IWobblySetBool
{
    /// <summary>
    /// Moved with MovePosition and MoveRotation each physics step so that it follows
    /// actualPlatform.
    /// </summary>
    [SerializeField]
    private Rigidbody physicsPlatform;

    [SerializeField]
    private Transform actualPlatform;

    [SerializeField]
    private Transform soundTransform;

    [SerializeField]
    private TouchButtonSet[] buttonSets;

    [SerializeField, EventRef]
    private string downSound = "event:/Objects/MountainBase/ScienceLab/Objects_RoboticArm_Down";

    [SerializeField, EventRef]
    private string upSound = "event:/Objects/MountainBase/ScienceLab/Objects_RoboticArm_Up";

    [SerializeField, EventRef]
    private string onIdleLoop = "event:/Objects/MountainBase/ScienceLab/Objects_RoboticArm_OnIdle_Loop";

    /// <summary>
    /// Mirrors the animator's "bUp" parameter and is only changed on the server.
    /// </summary>
    private bool bUp;

    private byte RPC_CLIENT_PLAY_UP_SOUND;
    private byte RPC_CLIENT_PLAY_DOWN_SOUND;

    /// <summary>
    /// Non-null while a sync is running, which stops AnimationEvent_Start from launching a second
    /// one.
    /// </summary>
    private Coroutine syncPhysicsCoroutine;
    private EventInstance onIdleLoopInstance;
    private Animator animator;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        this.RPC_CLIENT_PLAY_UP_SOUND = networkObject.RegisterRPC(ClientPlayUpSound);
        this.RPC_CLIENT_PLAY_DOWN_SOUND = networkObject.RegisterRPC(ClientPlayDownSound);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        animator = GetComponent<Animator>();
        // The Animator runs only on the server, so the animation and its events fire only there.
        animator.enabled = networkObject.IsServer();

        // Sets the idle sound state from the first button set before the listeners are attached.
        if (buttonSets.Length != 0)
            OnButtonOnOffChanged(buttonSets[0].IsOn());

        for (int i = 0; i < buttonSets.Length; ++i)
        {
            buttonSets[i].onButtonOnOffChanged.AddListener(OnButtonOnOffChanged);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Stops the loop with no fade and releases it so the FMOD instance does not outlive the
        // object.
        if (this.onIdleLoopInstance.isValid())
        {
            this.onIdleLoopInstance.stop(STOP_MODE.IMMEDIATE);
            this.onIdleLoopInstance.release();
        }
    }

    /// <summary>
    /// A loop starts only if none is valid and there is a position to play it at. Turning it off
    /// fades the loop, releases it and clears the handle, so isValid is false and the next on event
    /// can create a new one.
    /// </summary>
    private void OnButtonOnOffChanged(bool bOn)
    {
        if (bOn)
        {
            if (!this.onIdleLoopInstance.isValid() && this.soundTransform)
            {
                this.onIdleLoopInstance = RuntimeManager.CreateInstance(this.onIdleLoop);
                this.onIdleLoopInstance.set3DAttributes(RuntimeUtils.To3DAttributes(this.soundTransform.position));
                this.onIdleLoopInstance.start();
            }
        }
        else
        {
            if (this.onIdleLoopInstance.isValid())
            {
                this.onIdleLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
                this.onIdleLoopInstance.release();
                this.onIdleLoopInstance.clearHandle();
            }
        }
    }

    /// <summary>
    /// Only the server acts, and setting the value it already holds does nothing.
    /// </summary>
    public void Set(bool bValue)
    {
        if (this.networkObject == null || this.networkObject.IsServer() == false)
            return;

        if (bValue == this.bUp)
            return;

        this.bUp = bValue;

        if (animator)
        {
            animator.SetBool("bUp", this.bUp);
        }
    }

    public void Toggle()
    {
        Set(!bUp);
    }

    /// <summary>
    /// Called by an animation event; stops the physics sync and clears the handle so the next Start
    /// event can begin again.
    /// </summary>
    private void AnimationEvent_Finished()
    {
        if (this.syncPhysicsCoroutine != null)
        {
            StopCoroutine(this.syncPhysicsCoroutine);
            this.syncPhysicsCoroutine = null;
        }
    }

    /// <summary>
    /// Called by an animation event and only acted on by the server; the handle guard prevents
    /// overlapping sync loops.
    /// </summary>
    private void AnimationEvent_Start()
    {
        if (this.syncPhysicsCoroutine != null)
            return;

        if (this.networkObject == null || this.networkObject.IsServer() == false)
            return;

        this.syncPhysicsCoroutine = StartCoroutine(SyncPhysics());
    }

    private void AnimationEvent_PlayUpSound()
    {
        if (this.networkObject == null || this.networkObject.IsServer() == false)
            return;

        this.networkObject.SendRPC(this.RPC_CLIENT_PLAY_UP_SOUND, RPCRecievers.All);
    }

    private void AnimationEvent_PlayDownSound()
    {
        if (this.networkObject == null || this.networkObject.IsServer() == false)
            return;

        this.networkObject.SendRPC(this.RPC_CLIENT_PLAY_DOWN_SOUND, RPCRecievers.All);
    }
    
    /// <summary>
    /// Waits for each fixed step before moving, so the rigidbody follows the animated pose every
    /// physics tick until it is stopped. If either reference is missing, the coroutine ends at
    /// once, but the handle stays set until AnimationEvent_Finished.
    /// </summary>
    private IEnumerator SyncPhysics()
    {
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();

        if (this.physicsPlatform && this.actualPlatform)
        {
            while (true)
            {
                yield return fixedUpdate;

                this.physicsPlatform.MovePosition(this.actualPlatform.position);
                this.physicsPlatform.MoveRotation(this.actualPlatform.rotation);
            }
        }
    }

    /// <summary>
    /// The sound plays only when soundTransform exists, at that transform's position.
    /// </summary>
    private void ClientPlayDownSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if (this.soundTransform)
            RuntimeManager.PlayOneShot(this.downSound, this.soundTransform.position);
    }

    private void ClientPlayUpSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if (this.soundTransform)
            RuntimeManager.PlayOneShot(this.upSound, this.soundTransform.position);
    }
}
