/*
 * Routes the inherited emitter's instance creation and release through WobblySoundRoomManager,
 * passing the configured sound room and fade time instead of calling FMOD directly.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

public class WobblySoundEmitterRoom : WobblySoundEmitter
{
    [SerializeField] private SoundRoom soundRoom;
    [SerializeField] private float fadeTime = 1;

    protected override EventInstance CreateInstance(string path)
    {
        return WobblySoundRoomManager.CreateInstance(soundRoom, path, fadeTime);
    }

    protected override void ReleaseInstance(EventInstance eventInstance)
    {
        WobblySoundRoomManager.ReleaseInstance(soundRoom, eventInstance);
    }
}
