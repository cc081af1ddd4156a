/*
 * Opens or closes an animated door when an elevator is inside a trigger and a predicate holds.
 * Only the server checks this each frame and runs the animator. SetOpen fires the animation only
 * when the state changes. StartMoving and StopMoving play the sound locally; on the server they
 * also forward the state to other machines, which replay it through ClinetSetMoving without
 * resending.
 */
using FMODUnity;
using FMOD.Studio;

using HawkNetworking;

using System.Collections.Generic;

using UnityEngine;

[RequireComponent(typeof(Animator))]
public class TempleLiftElevatorSecretDoor : StaticObject
{
    [SerializeField]
    [EventRef]
    private string sound = "event:/Objects/Temple/Objects_TempleLiftPlatform";

    private byte RPC_CLIENT_SET_MOVING;

    [SerializeField]
    private ColliderTriggerEvent onColliderTriggerEvent;
    [SerializeField]
    private PredicateComponent? predicateComponent;

    /// <summary>
    /// Colliders belonging to an Elevator that are currently in the trigger; each enter adds one
    /// and each exit removes one.
    /// </summary>
    private List<Collider> colliders = new List<Collider>();

    private Animator animator;

    private bool bOpen;

    private EventInstance eventInstance;

    protected override void Awake()
    {
        base.Awake();

        animator = GetComponent<Animator>();

        if(onColliderTriggerEvent != null)
        {
            onColliderTriggerEvent.onTriggerEnter.AddListener(OnColliderEnter);
            onColliderTriggerEvent.onTriggerExit.AddListener(OnColliderExit);
        }
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if(animator)
        {
            animator.enabled = networkObject.IsServer();
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_MOVING = networkObject.RegisterRPC(ClinetSetMoving);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (eventInstance.isValid())
        {
            eventInstance.stop(STOP_MODE.IMMEDIATE);
            eventInstance.release();
        }
    }

    private void Update()
    {
        if(networkObject == null || !networkObject!.IsServer())
        {
            return;
        }

        // Opening needs at least one elevator collider and a predicate that exists and is true;
        // with no predicateComponent the door stays shut.
        bool bIsOpen = colliders.Count > 0 && predicateComponent && predicateComponent!.IsTrue();
        SetOpen(bIsOpen);
    }

    private void SetOpen(bool bOpen)
    {
        // Skipping unchanged states stops tMoving from retriggering every frame.
        if (this.bOpen == bOpen)
        {
            return;
        }

        this.bOpen = bOpen;
        
        if (animator)
        {
            animator.SetTrigger("tMoving");
            animator.SetBool("bOpen", bOpen);
        }
    }

    public void StartMoving()
    {
        SetMoving(true);
    }

    public void StopMoving()
    {
        SetMoving(false);
    }

    private void SetMoving(bool bMoving)
    {
        if (bMoving)
        {
            if (!eventInstance.isValid())
            {
                eventInstance = RuntimeManager.CreateInstance(sound);
                RuntimeManager.AttachInstanceToGameObject(eventInstance, transform, GetComponent<Rigidbody>());

                eventInstance.start();
            }
        }
        else
        {
            if (eventInstance.isValid())
            {
                // Ends through triggerCue rather than stop, so the event plays past its cue, then
                // the handle is released and cleared.
                eventInstance.triggerCue();
                eventInstance.release();
                eventInstance.clearHandle();
            }
        }

        if (networkObject != null && networkObject!.IsServer())
        {
            // Sent to Others so the server does not receive its own message.
            networkObject.SendRPC(RPC_CLIENT_SET_MOVING, RPCRecievers.Others, bMoving);
        }
    }

    private void OnColliderEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if (collider!.GetComponentInParent<Elevator>())
        {
            colliders.Add(collider);
        }
    }

    private void OnColliderExit(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if (collider!.GetComponentInParent<Elevator>()) 
        {
            colliders.Remove(collider);
        }
    }

    private void ClinetSetMoving(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server ignores the message, so it does not run SetMoving again and send once more.
        if(networkObject!.IsServer())
        {
            return;
        }

        SetMoving(reader.ReadBoolean());
    }
}
