/*
 * Drives two stone doors in an endless alternating cycle on the server, and plays a moving sound
 * at points beside each stone while it moves. Every peer listens to each door's onMovingChanged to
 * start and stop its own sounds, but only the server runs the loop that opens and closes the
 * doors. Nothing is set up unless both stones are assigned.
 */
using System.Collections;
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class AncientTrialRaceStones : HawkNetworkBehaviour
{
    [SerializeField]
    private AutomaticSingleDoor leftStone;
    [SerializeField]
    private AutomaticSingleDoor rightStone;
    [SerializeField]
    [EventRef]
    private string movingSoundEvent;

    [SerializeField]
    private Transform[] leftStonesSoundTransforms;

    [SerializeField]
    private Transform[] rightStonesSoundTransforms;

    [SerializeField]
    private float changeSeconds = 2f;
    
    [SerializeField] 
    private SoundRoomData soundRoom;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (leftStone && rightStone)
        {
            leftStone.onMovingChanged += OnLeftStoneMovingChanged;
            rightStone.onMovingChanged += OnRightStoneMovingChanged;
            
            if (networkObject.IsServer())
            {
                StartCoroutine(ServerFixedUpdate());
            }
        }
    }

    protected override void OnDestroy() {
        base.OnDestroy();
        
        for (int i = 0; i < leftInstances.Count; ++i) {
            leftInstances[i].stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, leftInstances[i]);
        }

        for (int i = 0; i < rightInstances.Count; ++i) {
            rightInstances[i].stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, rightInstances[i]);
        }
    }

    /// <summary>
    /// Each pass waits one fixed step and opens the left stone, then waits for it to finish and
    /// holds for changeSeconds. It then closes the left stone while opening the right one, waits
    /// for the right one to finish, holds again and closes it. With changeSeconds at 2, each stone
    /// waits 2 s after finishing before the next step.
    /// </summary>
    private IEnumerator ServerFixedUpdate()
    {
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
        WaitForSeconds delay = new WaitForSeconds(changeSeconds);
        while (true)
        {
            yield return fixedUpdate;
            leftStone.OpenDoor();
            while (!leftStone.HasFinished())
            {
                yield return null;
            }

            yield return delay;
            leftStone.CloseDoor();
            rightStone.OpenDoor();
            while (!rightStone.HasFinished())
            {
                yield return null;
            }

            yield return delay;
            rightStone.CloseDoor();
        }
    }

    private void OnLeftStoneMovingChanged(bool bMoving)
    {
        SetPlaying(bMoving, leftStonesSoundTransforms, leftInstances);
    }
    
    private void OnRightStoneMovingChanged(bool bMoving)
    {
        SetPlaying(bMoving, rightStonesSoundTransforms, rightInstances);
    }

    /// <summary>
    /// Creates one instance per non-null transform, set once at that position. The empty-list check
    /// keeps a repeated start from stacking duplicates, and an empty event path plays nothing.
    /// Stopping fades each instance out, releases it and empties the list, so the next start can
    /// create new ones.
    /// </summary>
    private void SetPlaying(bool bPlaying, Transform[] soundTransforms,  List<EventInstance> instances)
    {
        if (bPlaying)
        {
            if (instances.Count == 0 && !string.IsNullOrEmpty(movingSoundEvent))
            {
                for (int i = 0; i < soundTransforms.Length; ++i)
                {
                    if (soundTransforms[i])
                    {
                        EventInstance instance = WobblySoundRoomManager.CreateInstance(soundRoom, movingSoundEvent, 1f);
                        instance.set3DAttributes(RuntimeUtils.To3DAttributes(soundTransforms[i].position));
                        instance.start();
                        instances.Add(instance);
                    }
                }
            }
        }
        else
        {
            for (int i = 0; i < instances.Count; ++i)
            {
                instances[i].stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                WobblySoundRoomManager.ReleaseInstance(soundRoom, instances[i]);
            }

            instances.Clear();
        }
    }

    /// <summary>
    /// Instances playing for each stone; a list is emptied when its stone stops moving, and any
    /// left are released without fade in OnDestroy.
    /// </summary>
    List<EventInstance> leftInstances = new List<EventInstance>();
    List<EventInstance> rightInstances = new List<EventInstance>();
}
