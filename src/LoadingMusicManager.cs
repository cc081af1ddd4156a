/*
 * Plays one FMOD loading-music event at a time and tells MusicManager when it starts and stops,
 * with this object as the owner. PlayLoadingMusic does nothing while an instance is valid, and
 * StopLoadingMusic does nothing when none is, so repeated calls of either do nothing.
 */
using FMOD.Studio;
using FMODUnity;

[UnitySingletonAttribute(UnitySingletonAttribute.Type.Game, false, "", false, true)]
public class LoadingMusicManager : UnitySingleton<LoadingMusicManager>
{
    private const string LoadingMusicGuidStr = "afa32aff-125e-47db-9a57-3541afe4231b";

    [EventRef]
    [UnityEngine.SerializeField]
    private string loadingMusic = "event:/Music/Music_Loading";
    private EventInstance loadingMusicEvent;

    public void PlayLoadingMusic()
    {
        if (loadingMusicEvent.isValid())
        {
            return;
        }

        loadingMusicEvent = RuntimeManager.CreateInstance(loadingMusic);
        loadingMusicEvent.start();

        if (MusicManager.InstanceExists)
        {
            MusicManager.Instance.PlayMusic(this, LoadingMusicGuidStr);
        }
    }
    public void StopLoadingMusic()
    {
        if (!loadingMusicEvent.isValid())
        {
            return;
        }

        loadingMusicEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        loadingMusicEvent.release();
        // Clearing the handle makes isValid false, which lets PlayLoadingMusic create a fresh
        // instance next time.
        loadingMusicEvent.clearHandle();

        if (MusicManager.InstanceExists)
        {
            MusicManager.Instance.StopMusic(this);
        }
    }

    private void OnDestroy()
    {
        StopLoadingMusic();
    }
}
