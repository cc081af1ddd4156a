/*
 * Plays a monster's entry, eating and exit animations and keeps its looping sound alive. The
 * component's own Animator gets the tEnter and tExit triggers, while monsterAnimator gets the
 * walking flag and eat trigger. OnMonsterEntered and OnMonsterExited raise the matching actions
 * and stop the walking. The sound instance is created in Awake, or again in MonsterEnter after an
 * exit cleared it, and is attached to monsterAnimator's transform. An exit fades it out, while
 * OnDestroy stops it immediately.
 */
using FMOD.Studio;
using FMODUnity;
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class PowerPlantJobToxicMonsterAnimation : MonoBehaviour
{
    [SerializeField]
    private Animator monsterAnimator;

    [SerializeField]
    private SoundRoom soundRoom;
    [SerializeField, EventRef]
    private string sound = "event:/Objects/Objects_QuarryMonster";

    /// <summary>
    /// Subscribers such as PowerPlantJobMission react to the monster finishing its entry or exit.
    /// </summary>
    public Action onMonsterEntered;
    public Action onMonsterExited;

    /// <summary>
    /// Fetched on first use by CheckAnimator, separate from the serialized monsterAnimator.
    /// </summary>
    private Animator animator;

    private EventInstance soundInstance;

    private void Awake()
    {
        // Created only when no valid instance exists, so Awake and MonsterEnter never start two
        // loops.
        if (!soundInstance.isValid())
        {
            soundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, sound, 1.0f);
            if (soundInstance.isValid())
            {
                RuntimeManager.AttachInstanceToGameObject(soundInstance, monsterAnimator.transform);
                soundInstance.start();
            }
        }
    }

    private void OnDestroy()
    {
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, soundInstance);
        }
    }

    private void CheckAnimator()
    {
        if (!animator)
        {
            animator = GetComponent<Animator>();
        }
    }

    public void OnMonsterEntered()
    {
        if (onMonsterEntered != null)
        {
            onMonsterEntered.Invoke();
        }

        if (monsterAnimator)
        {
            monsterAnimator.SetBool("bWalking", false);
        }
    }

    public void OnMonsterExited()
    {
        if (onMonsterExited != null)
        {
            onMonsterExited.Invoke();
        }

        if (monsterAnimator)
        {
            monsterAnimator.SetBool("bWalking", false);
        }

        if (soundInstance.isValid())
        {
            soundInstance.stop(STOP_MODE.ALLOWFADEOUT);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, soundInstance);
            // Clearing the handle makes isValid false, which lets a later MonsterEnter create a
            // fresh instance.
            soundInstance.clearHandle();
        }
    }

    public void MonsterEnter()
    {
        CheckAnimator();

        if (!soundInstance.isValid())
        {
            soundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, sound, 1.0f);
            if (soundInstance.isValid())
            {
                RuntimeManager.AttachInstanceToGameObject(soundInstance, monsterAnimator.transform);
                soundInstance.start();
            }
        }

        if (animator)
        {
            animator.SetTrigger("tEnter");
        }

        if (monsterAnimator)
        {
            monsterAnimator.SetBool("bWalking", true);
        }
    }

    public void MonsterExit()
    {
        CheckAnimator();

        if (animator)
        {
            animator.SetTrigger("tExit");
        }

        if (monsterAnimator)
        {
            monsterAnimator.SetBool("bWalking", true);
        }

        if (soundInstance.isValid())
        {
            // triggerCue lets the FMOD event's timeline move past its sustain point.
            soundInstance.triggerCue();
        }
    }

    public void MonsterEat()
    {
        if (monsterAnimator)
        {
            monsterAnimator.SetTrigger("tEat");
        }

        if (soundInstance.isValid())
        {
            // The parameter ends at 1 after every eat; nothing in this class sets it back to 0.
            soundInstance.setParameterByName("IsEating", 0.0f);
            soundInstance.setParameterByName("IsEating", 1.0f);
        }
    }
}
