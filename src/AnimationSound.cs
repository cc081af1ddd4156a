/*
 * Plays named FMOD events through the sound room manager. Each AnimationSoundData holds one event:
 * one-shots are fired and not tracked, while other events create an instance kept in eventInstance
 * until Stop or Cleanup releases it. AnimationSound bakes its entries into a dictionary keyed by
 * soundName on first use and refuses to start an entry that is still playing. It records the
 * non-one-shot entries it started so OnDestroy can stop them at once.
 */
using FMODUnity;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class AnimationSoundData
{
    public string soundName;
    [EventRef]
    public string fmodEvent;
    public bool bOneShot;
    public bool bTriggerCue;

    public Transform overrideTransform;
    public bool bAttached;

    /// <summary>
    /// Excluded from serialization. IsPlaying reports only whether this handle is valid.
    /// </summary>
    [System.NonSerialized]
    private FMOD.Studio.EventInstance eventInstance;

    public void Play(SoundRoomData soundRoomData, Transform transform)
    {
        // A live instance blocks a second start.
        if (this.eventInstance.isValid())
        {
            return;
        }

        if (string.IsNullOrEmpty(this.fmodEvent))
        {
            return;
        }

        // The caller's transform is stored permanently on the first Play, so later calls with a
        // different transform keep using the first one.
        if (!this.overrideTransform)
        {
            this.overrideTransform = transform;
        }

        // One-shots leave eventInstance invalid, so IsPlaying stays false and these sounds are
        // never tracked or stopped.
        if (this.bOneShot)
        {
            if (this.bAttached)
            {
                WobblySoundRoomManager.PlayOneShotAttached(soundRoomData, this.fmodEvent, this.overrideTransform.gameObject);
            }
            else
            {
                WobblySoundRoomManager.PlayOneShot(soundRoomData, this.fmodEvent, this.overrideTransform.position);
            }
        }
        else
        {
            this.eventInstance = WobblySoundRoomManager.CreateInstance(soundRoomData, this.fmodEvent);

            if (this.bAttached)
            {
                // An attached instance follows the transform; otherwise its position is fixed
                // where the sound started.
                RuntimeManager.AttachInstanceToGameObject(this.eventInstance, this.overrideTransform);
            }
            else
            {
                this.eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(this.overrideTransform.position));
            }

            this.eventInstance.start();
        }
    }

    public void Stop(SoundRoomData soundRoomData)
    {
        if (this.eventInstance.isValid())
        {
            // With bTriggerCue the event is sent its cue instead of being stopped with a fade-out.
            // Either way the handle is released afterwards.
            if (this.bTriggerCue)
            {
                this.eventInstance.triggerCue();
            }
            else
            {
                this.eventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            }

            WobblySoundRoomManager.ReleaseInstance(soundRoomData, this.eventInstance);
            // Clearing the handle makes IsPlaying false, so the entry can be played again.
            this.eventInstance.clearHandle();
        }
    }

    public void Cleanup(SoundRoomData soundRoomData)
    {
        if (this.eventInstance.isValid())
        {
            // Stops without a fade, since the owning object is being destroyed.
            this.eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoomData, this.eventInstance);
            this.eventInstance.clearHandle();
        }
    }

    public bool IsPlaying()
    {
        return this.eventInstance.isValid();
    }
}

/// <summary>
/// Playes sounds relative to the animation.
/// </summary>
[DisallowMultipleComponent]
public class AnimationSound : MonoBehaviour
{
    [SerializeField]
    private AnimationSoundData[] soundDatas;
    [SerializeField]
    private SoundRoomData soundRoom;

    private Dictionary<string, AnimationSoundData> packagedData;
    private bool bBaked;

    /// <summary>
    /// Entries are never removed. Cleanup skips invalid handles, so entries that were already
    /// stopped do nothing here.
    /// </summary>
    private List<AnimationSoundData> playingSounds = new List<AnimationSoundData>();

    /// <summary>
    /// Hard stops every looping sound started through PlaySound.
    /// </summary>
    private void OnDestroy()
    {
        if (this.playingSounds != null)
        {
            for (int i = 0; i < this.playingSounds.Count; i++)
            {
                this.playingSounds[i].Cleanup(this.soundRoom);
            }
        }
    }

    private void Bake()
    {
        if (this.bBaked)
        {
            return;
        }

        this.bBaked = true;
        this.packagedData = new Dictionary<string, AnimationSoundData>();

        if (this.soundDatas != null)
        {
            for (int i = 0; i < this.soundDatas.Length; i++)
            {
                this.packagedData.Add(this.soundDatas[i].soundName, this.soundDatas[i]);
            }
        }
    }

    public void PlaySound(string soundName)
    {
        this.Bake();

        if (this.packagedData.TryGetValue(soundName, out AnimationSoundData soundData))
        {
            if (soundData.IsPlaying())
            {
                Debug.LogError("Can't play " + soundData.fmodEvent + " because it is already playing!");
                return;
            }

            soundData.Play(this.soundRoom, this.transform);

            // Only entries that hold a live instance are added. Contains keeps a restarted entry
            // from being listed twice.
            if (soundData.IsPlaying() && !this.playingSounds.Contains(soundData))
            {
                this.playingSounds.Add(soundData);
            }
        }
    }

    public void StopSound(string soundName)
    {
        this.Bake();

        if (this.packagedData.TryGetValue(soundName, out AnimationSoundData soundData))
        {
            soundData.Stop(this.soundRoom);
        }
    }

    public void StopAllSounds()
    {
        // packagedData stays null until the first PlaySound or StopSound call, so there is nothing
        // to stop before then.
        if (this.packagedData != null)
        {
            foreach (var package in this.packagedData)
            {
                this.StopSound(package.Key);
            }
        }
    }
}
