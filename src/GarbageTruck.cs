/*
 * A road vehicle with an animated disposal elevator. Only the server runs the animator; clients
 * switch it off. PressGarbageTruckElevator fires the dispose trigger and has the sound component
 * play the lift sound. On the server, a trigger handler raises onGarbageDisposed for each garbage
 * bag that enters, then destroys that bag's network object shortly after.
 */
using HawkNetworking;
using Rewired;
using UnityEngine;


[RequireComponent(typeof(Animator))]
public class GarbageTruck : PlayerVehicleRoad
{
    public delegate void GarbageDisposed(GarbageBag garbageBag);
    public event GarbageDisposed onGarbageDisposed;

    private Animator animator;

    protected override void Awake()
    {
        base.Awake();
        animator = GetComponent<Animator>();
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        if(!networkObject.IsServer())
        {
            // Clients switch the animator off, so the elevator animation only runs on the server.
            animator.enabled = false;
        }
    }

    public void PressGarbageTruckElevator()
    {
        // The call is ignored on clients and while the current animator state has not finished one
        // pass.
        if(!networkObject.IsServer() || IsAnimatorIsPlaying())
        {
            return;
        }
        if(animator)
        {
            animator.SetTrigger("tDispose");
        }

        GarbageTruckSound garbageTruckSound = GetComponent<GarbageTruckSound>();
        if(garbageTruckSound)
        {
            garbageTruckSound.GarbageTruckLiftSound();
        }
    }

    public void OnTriggerEnterGarbageDispose(ColliderTriggerEvent colliderTrigger, Collider collider)
    {
        if(networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if(collider)
        {
            GarbageBag garbageBag = collider.GetComponent<GarbageBag>();
            if(garbageBag)
            {
                if(onGarbageDisposed != null)
                {
                    onGarbageDisposed(garbageBag);
                }

                HawkNetworkBehaviour networkBehaviour = garbageBag.GetComponent<HawkNetworkBehaviour>();
                if(networkBehaviour != null)
                {
                    // Listeners are told about the bag first, and its network object is then
                    // destroyed after a 0.1 s delay.
                    networkBehaviour.networkObject.Destroy(0.1f);
                }
            }
        }
    }

    public bool IsAnimatorIsPlaying()
    {
        if(animator)
        {
            // A normalizedTime below 1 means the current layer-0 state has not completed its first
            // loop. Without an animator the elevator counts as idle.
            return animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1;
        }
        return false;
    }
}
