/*
 * Pairs an FMOD Studio event instance with a fade time and two occlusion flags.
 */
using FMOD.Studio;

public struct RoomEventInstance
{
    public EventInstance eventInstance;
    public float fadeTime;

    public bool bOcclusion;
    public bool bCurrentOcclusion;
}
