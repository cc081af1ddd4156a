/*
 * Runs a timed cycle of mine-cart events in the scene. On the server it shuffles randomEvents into
 * a queue and fires the animator trigger. It plays the first queued event and sends its array
 * index to the other peers. When the animation reports it is finished, it waits a random minTime
 * to maxTime seconds and repeats. Clients have the animator disabled and only switch the active
 * event when the RPC arrives. Each event goes through Unpick when replaced and Pick when chosen,
 * and a flyby sound plays each time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(Animator))]
public class MineCartRandom : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_SET_CURRENT_EVENT;

    [SerializeField]
    [EventRef]
    private string flybySound = "event:/Objects/Mine/Objects_MineCart_Flyby_CircleRoom";

    [SerializeField]
    private float minTime = 10f;

    [SerializeField]
    private float maxTime = 20f;

    [SerializeField]
    private MineCartRandomEvent[] randomEvents;

    private MineCartRandomEvent previousEvent;

    private MineCartRandomEvent currentEvent;

    private List<MineCartRandomEvent> queuedEvents = new List<MineCartRandomEvent>();

    private Animator animator;

    /// <summary>
    /// Set false when the trigger fires and true in OnAnimationFinished, so a new event cannot
    /// start while the cart animation is still running.
    /// </summary>
    private bool bAnimationFinished = true;

    protected override void Awake()
    {
        base.Awake();
        // Every event starts unpicked, so none of their content shows until the server chooses
        // one.
        if (randomEvents != null)
        {
            foreach (MineCartRandomEvent mineCartRandomEvent in randomEvents)
            {
                if (mineCartRandomEvent)
                {
                    mineCartRandomEvent.Unpick();
                }
            }
        }
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        animator = GetComponent<Animator>();
        if (animator)
        {
            // Only the server animates the cart.
            animator.enabled = networkObject.IsServer();
        }
        if (networkObject.IsServer())
        {
            Shuffle();
            PickNextEvent();
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_CURRENT_EVENT = networkObject.RegisterRPC(ClientSetCurrentEvent);
    }

    /// <summary>
    /// Each pass swaps slot 0 with a random slot, which mixes the queue order. The event passed in
    /// is then moved to the back, so after a reshuffle the one just played is not chosen again
    /// straight away.
    /// </summary>
    private void Shuffle(MineCartRandomEvent previousEvent = null)
    {
        queuedEvents.Clear();
        queuedEvents.AddRange(randomEvents);
        for (int i = 0; i < queuedEvents.Count; i++)
        {
            int swapIndex = UnityEngine.Random.Range(0, queuedEvents.Count);
            MineCartRandomEvent swapped = queuedEvents[swapIndex];
            queuedEvents[swapIndex] = queuedEvents[0];
            queuedEvents[0] = swapped;
        }
        if (previousEvent)
        {
            queuedEvents.Remove(previousEvent);
            queuedEvents.Add(previousEvent);
        }
    }

    private void PlayEvent(MineCartRandomEvent randomEvent)
    {
        if (!(networkObject == null) && networkObject.IsServer())
        {
            // The event is sent by its index in randomEvents, cast to a byte, because clients hold
            // the same array and can look it up.
            int eventIndex = Array.FindIndex(randomEvents, (MineCartRandomEvent x) => x == randomEvent);
            if (eventIndex >= 0)
            {
                networkObject.SendRPC(RPC_CLIENT_SET_CURRENT_EVENT, RPCRecievers.Others, (byte)eventIndex);
                PlayEvent_Internal(randomEvent);
            }
        }
    }

    private void PlayEvent_Internal(MineCartRandomEvent randomEvent)
    {
        if (currentEvent)
        {
            currentEvent.Unpick();
        }
        // previousEvent keeps the replaced event.
        previousEvent = currentEvent;
        currentEvent = randomEvent;
        if (currentEvent)
        {
            currentEvent.Pick();
        }
        if (!string.IsNullOrEmpty(flybySound))
        {
            RuntimeManager.PlayOneShotAttached(flybySound, base.gameObject);
        }
    }

    private void PickNextEvent()
    {
        // Server-only; if the animation has not finished, the call does nothing and the cycle
        // waits for OnAnimationFinished.
        if (!(networkObject == null) && networkObject.IsServer() && bAnimationFinished)
        {
            if (animator)
            {
                animator.SetTrigger("tTrigger");
                bAnimationFinished = false;
            }
            // When the queue empties, a new shuffle starts, with the current event pushed to its
            // end.
            if (queuedEvents.Count == 0)
            {
                Shuffle(currentEvent);
            }
            if (queuedEvents.Count > 0)
            {
                PlayEvent(queuedEvents[0]);
                queuedEvents.RemoveAt(0);
            }
        }
    }

    private IEnumerator WaitTillNextEvent()
    {
        float seconds = UnityEngine.Random.Range(minTime, maxTime);
        yield return new WaitForSeconds(seconds);
        PickNextEvent();
    }

    /// <summary>
    /// Public entry for the animation end. It clears the gate and schedules PickNextEvent after the
    /// random delay.
    /// </summary>
    public void OnAnimationFinished()
    {
        bAnimationFinished = true;
        StartCoroutine(WaitTillNextEvent());
    }

    private void ClientSetCurrentEvent(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied the event in PlayEvent, so only clients act on this message.
        if (!networkObject.IsServer())
        {
            byte eventIndex = reader.ReadByte();
            if (eventIndex >= 0 && eventIndex < randomEvents.Length)
            {
                MineCartRandomEvent randomEvent = randomEvents[eventIndex];
                PlayEvent_Internal(randomEvent);
            }
        }
    }
}
