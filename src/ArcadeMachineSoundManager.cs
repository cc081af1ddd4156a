/*
 * Loads sound files through FMOD's core system and remembers each loaded handle so UnloadAll can
 * release whatever a game left behind. Playback goes to the master channel group with a chosen
 * volume.
 */
using FMODUnity;
using System.Collections.Generic;
using UnityEngine;

public class ArcadeMachineSoundManager
{
    List<FMOD.Sound> loadedSounds = new();

    public FMOD.Sound LoadSound(string soundName)
    {
        // Select how the size we want the audio data to be pre loaded
        FMOD.MODE soundMode = FMOD.MODE.CREATESAMPLE;

        // Load the sound using a system object
        FMOD.Sound returnSound;
        // The path is relative to Application.dataPath, so files must be placed under the
        // project's data folder.
        RuntimeManager.CoreSystem.createSound(Application.dataPath + "/" + soundName, soundMode, out returnSound);

        loadedSounds.Add(returnSound);

        return returnSound;
    }

    public void UnloadSound(FMOD.Sound sound)
    {
        sound.release();
        loadedSounds.Remove(sound);
    }

    public void UnloadAll()
    {
        // The loop runs backwards because UnloadSound removes entries from the same list.
        for (int loadedSoundIndex = loadedSounds.Count - 1; loadedSoundIndex >= 0; loadedSoundIndex--)
            UnloadSound(loadedSounds[loadedSoundIndex]);
    }

    // 1 is full.
    public void PlaySound(FMOD.Sound sound, float volume = 1.0f)
    {
        FMOD.ChannelGroup masterChannelGroup;
        RuntimeManager.CoreSystem.getMasterChannelGroup(out masterChannelGroup);
        FMOD.Channel channel;
        // The channel starts paused so its volume is set before any audio is heard, and then it is
        // unpaused.
        RuntimeManager.CoreSystem.playSound(sound, masterChannelGroup, true, out channel);
        channel.setVolume(volume);
        channel.setPaused(false);
    }
}
