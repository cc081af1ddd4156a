/*
 * Drives one looping global music event through its Music_Controller and Music_Job parameters, and
 * sets a global world-location parameter. Owners request tracks with a handle and join a queue
 * whose front entry is the one playing. A forced request jumps the queue, bridges through the
 * default track and waits for the event's End timeline marker, reported by a static native
 * callback, before switching. Requests without a handle bypass the queue. Scene loads and the
 * loading screen both lead to OnLoadingComplete_Internal, which resets job state and locations
 * and, once no loading screen shows, plays the scene's MusicOverride track or index 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AOT;
using FMOD;
using FMOD.Studio;
using FMODUnity;
using Rewired;
using UnityEngine;
using EVENT_CALLBACK = FMOD.Studio.EVENT_CALLBACK;
using Debug = UnityEngine.Debug;

[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.SceneOnly, false, "", false, true)]
public class MusicManager : UnitySingleton<MusicManager> {
    /// <summary>
    /// Written to Music_Job as ints: Active 0, Failed 1, Success 2, Cancelled 3.
    /// </summary>
    public enum MusicJobState : byte {
        Active,
        Failed,
        Success,
        Cancelled
    }

    /// <summary>
    /// Unvalued members count on from the previous one, so MainMenuXMAS is 2, FurnitureJob 51 and
    /// IceCreamJob 69.
    /// </summary>
    public enum MusicType : short {
        None,
        MainMenu,
        MainMenuXMAS,
        Loading = 5,
        Exploration = 10,
        GeneralWorldMission = 40,
        PizzaJob = 50,
        FurnitureJob,
        EmergencyJob,
        GroundRace,
        BurgerJob,
        GarbageJob,
        PowerPlantJob,
        UFOPizzaJob,
        SeaRace,
        AirRace,
        FarmJob,
        MineJob,
        MineJob_Ghost,
        QuizMasterJob,
        FireFighterJob,
        WoodCutterJob,
        ScienceMachineJob,
        TreasureJob,
        TaxiJob,
        IceCreamJob,
    }

    /// <summary>
    /// Sent as the world-location parameter cast to int, counting on from Mall: BurgerShop is 51
    /// and VehicleCustomize 64.
    /// </summary>
    public enum MusicWorldLocation : byte {
        None,
        Mall = 50,
        BurgerShop,
        ElectronicShop,
        ClothesShop,
        ThemePark,
        BowlingAlley,
        PizzaShop,
        PetShop,
        TVStudio,
        Museum,
        IceCreamJob,
        Disco,
        Fishing,
        Arcade,
        VehicleCustomize
    }

    /// <summary>
    /// Static because the native marker callback is static; it is set by an End marker and cleared
    /// whenever a new track is set and after each wait.
    /// </summary>
    private static bool MUSIC_END;

    [EventRef] private string musicEvent = "event:/Music/Music_Global";
    private EventInstance musicInstance;

    private PARAMETER_ID musicParameter;

    [ParamRef] private string worldLocationParameter = "Music_WorldLocation";

    private PARAMETER_ID musicJobParameter;
    /// <summary>
    /// Index 0 owns the music now playing; later entries wait their turn.
    /// </summary>
    private List<MusicPlayingData> musicPlaying = new List<MusicPlayingData>();
    /// <summary>
    /// Locations in the order entered; the last one is the current location.
    /// </summary>
    private List<MusicWorldLocation> insideWorldLocations = new List<MusicWorldLocation>();

    /// <summary>
    /// Kept so that a newer forced request or stop can cancel a pending switch before starting its
    /// own.
    /// </summary>
    private Coroutine playNextMusicCoroutine;

    /// <summary>
    /// Fallback with controller index 0, played when the scene has no MusicOverride.
    /// </summary>
    private MusicControllerParamData noneMusic = new MusicControllerParamData {
        index = 0,
        title = "None"
    };

    protected override void Awake() {
        base.Awake();

        // Parameter IDs are looked up once so later updates set them by ID; if the instance is
        // invalid nothing starts and every setter below returns early.
        musicInstance = RuntimeManager.CreateInstance(musicEvent);
        if (musicInstance.isValid()) {
            EventDescription eventDescription = RuntimeManager.GetEventDescription(musicEvent);
            eventDescription.getParameterDescriptionByName("Music_Controller", out PARAMETER_DESCRIPTION parameterDescriptor);
            musicParameter = parameterDescriptor.id;
            eventDescription.getParameterDescriptionByName("Music_Job", out parameterDescriptor);
            musicJobParameter = parameterDescriptor.id;
            musicInstance.setCallback(MusicCallbackStatic, EVENT_CALLBACK_TYPE.TIMELINE_MARKER);
            musicInstance.start();
        }
    }

    private void Start() {
        OnLoadingComplete();

        // OnEnable has already added this handler, and removing it first keeps a single
        // subscription.
        HawkSceneManager.onPreLoadActiveScene -= OnPreLoadActiveScene;
        HawkSceneManager.onPreLoadActiveScene += OnPreLoadActiveScene;
        // Runs the readiness check once for the scene already present; no scene data is needed.
        OnPreLoadActiveScene(null);
    }

    /// <summary>
    /// Arms both completion routes before a scene load; each handler removes itself once music
    /// actually plays.
    /// </summary>
    private void OnPreLoadActiveScene(LoadUnloadSceneData sceneData) {
        // Wait until the whole scene has finished loading async
        HawkSceneManager.onFinishedAllSceneLoadingAsync -= OnLoadingComplete;
        HawkSceneManager.onFinishedAllSceneLoadingAsync += OnLoadingComplete;

        // OR if loading screen is already up, wait until it's down
        if (UnitySingleton<UILoadingCanvas>.Instance) {
            UnitySingleton<UILoadingCanvas>.Instance.onLoadingScreenHide -= OnLoadingComplete_Internal;
            UnitySingleton<UILoadingCanvas>.Instance.onLoadingScreenHide += OnLoadingComplete_Internal;
        }

        // Play the default immediately if things are already loaded
        if (HawkSceneManager.HasFinishedAllSceneAsyncLoading() && (!UnitySingleton<UILoadingCanvas>.Instance || !UnitySingleton<UILoadingCanvas>.Instance.IsShowingLoading())) {
            OnLoadingComplete();
        }
    }

    /// <summary>
    /// Native code calls this method, so it is static and marked for AOT builds; it can only raise
    /// the shared flag. Only a marker named End matters, and every callback returns OK.
    /// </summary>
    [MonoPInvokeCallback(typeof(EVENT_CALLBACK))]
    private static RESULT MusicCallbackStatic(EVENT_CALLBACK_TYPE type, IntPtr instancePtr, IntPtr parameterPtr) {
        if (type == EVENT_CALLBACK_TYPE.TIMELINE_MARKER) {
            var properties = (TIMELINE_MARKER_PROPERTIES)Marshal.PtrToStructure(parameterPtr, typeof(TIMELINE_MARKER_PROPERTIES));
            string name = properties.name;
            if (name == "End") {
                MUSIC_END = true;
            }
        }

        return RESULT.OK;
    }

    private void OnEnable() {
        HawkSceneManager.onPreLoadActiveScene += OnPreLoadActiveScene;
    }

    private void OnDisable() {
        HawkSceneManager.onPreLoadActiveScene -= OnPreLoadActiveScene;
        if (UnitySingleton<UILoadingCanvas>.InstanceExists) {
            UnitySingleton<UILoadingCanvas>.Instance.onLoadingScreenHide -= OnLoadingComplete_Internal;
        }
    }

    private void OnLoadingComplete() {
        // Returns without unsubscribing, so the scene-load event can run this again once a
        // GameInstance exists.
        if (!GameInstance.Instance) {
            return;
        }

        HawkSceneManager.onFinishedAllSceneLoadingAsync -= OnLoadingComplete;
        OnLoadingComplete_Internal();
    }

    private void OnLoadingComplete_Internal() {
        // Forced, so Music_Job resets even while a queued owner holds the front.
        SetJobState(null, MusicJobState.Cancelled, bForce: true);

        insideWorldLocations.Clear();
        SetWorldLocation_Internal(MusicWorldLocation.None);

        // If loading screen is shown, check again later when it's gone
        if (UnitySingleton<UILoadingCanvas>.InstanceExists) {
            if (UnitySingleton<UILoadingCanvas>.Instance.IsShowingLoading()) {
                return;
            }
        }

        // The hide handler stays subscribed until music really plays here.
        if (UnitySingleton<UILoadingCanvas>.InstanceExists) {
            UnitySingleton<UILoadingCanvas>.Instance.onLoadingScreenHide -= OnLoadingComplete_Internal;
        }

        PlayDefault();
    }

    /// <summary>
    /// An override plays its GUID with no handle, so unless forced it only takes effect while the
    /// queue is empty.
    /// </summary>
    public void PlayDefault(bool bForce = false) {
        MusicOverride musicOverride = FindObjectOfType<MusicOverride>();
        if (musicOverride) {
            musicOverride.Play(this, bForce);
            return;
        }

        PlayMusic_Internal(noneMusic);
    }

    public void PlayMusic(object handle, string guid, bool bForce = false) {
        // Guid.Parse throws on null or malformed text.
        PlayMusic(handle, Guid.Parse(guid), bForce);
    }

    /// <summary>
    /// Data is looked up before branching. Without a handle the track plays only on an empty queue
    /// or when forced, and is never queued. With a handle on an empty queue it is added and plays
    /// at once. Otherwise it waits at the back, unless forced.
    /// </summary>
    public void PlayMusic(object handle, Guid guid, bool bForce = false) {
        int count = musicPlaying.Count;

        // Grab the data first
        MusicControllerParamData paramData = MusicControllerParametersData.GetParamData(guid);

        if (handle == null) {
            if (count == 0 || bForce) {
                PlayMusic_Internal(paramData);
            }

            return;
        }

        // The Queue
        var musicPlayingData = new MusicPlayingData(handle, paramData);
        if (count > 0) {
            // Forced example: queue [A] and B is forced, giving [B, A]; the default bridges until
            // the End marker, then B plays with its job set to Active.
            if (bForce) {
                musicPlaying.Insert(0, musicPlayingData);

                // Check if one is alreading coming up
                if (playNextMusicCoroutine != null) {
                    StopCoroutine(playNextMusicCoroutine);
                }

                // B is now at index 0, so its handle matches and Music_Job reads Cancelled during
                // the bridge.
                SetJobState(musicPlayingData.handle, MusicJobState.Cancelled);

                RuntimeManager.StudioSystem.update(); // Call to make 'GetPlaybackState' to work properly.
                playNextMusicCoroutine = StartCoroutine(ForcePlayNextMusic());
            }
            else {
                musicPlaying.Add(musicPlayingData);
            }
        }
        else {
            musicPlaying.Add(musicPlayingData);
            PlayMusic_Internal(paramData);
        }
    }

    /// <summary>
    /// Index -1 hands over to loading music; any other index stops it.
    /// </summary>
    private void PlayMusic_Internal(MusicControllerParamData paramData) {
        if (paramData == null || !musicInstance.isValid()) {
            return;
        }

        if (paramData.index == -1) {
            UnitySingleton<LoadingMusicManager>.Instance.PlayLoadingMusic();
        }
        else {
            UnitySingleton<LoadingMusicManager>.Instance.StopLoadingMusic();
        }

        // Clears an old End marker so it cannot satisfy the next wait.
        MUSIC_END = false;
        musicInstance.setParameterByID(musicParameter, paramData.index);
    }

    /// <summary>
    /// Handles are compared by reference and only the first match is removed. Removing the front
    /// entry advances the queue; an unknown handle changes nothing.
    /// </summary>
    public void StopMusic(object handle, bool bPlayNextInQueue = true) {
        bool playingFirst = false;
        for (var i = 0; i < musicPlaying.Count; i++) {
            if (musicPlaying[i].handle == handle) {
                musicPlaying.RemoveAt(i);
                playingFirst = i == 0;
                break;
            }
        }

        if (playingFirst && bPlayNextInQueue) {
            if (playNextMusicCoroutine != null) {
                StopCoroutine(playNextMusicCoroutine);
            }

            playNextMusicCoroutine = StartCoroutine(ForcePlayNextMusic());
        }
    }

    /// <summary>
    /// With entries queued, it forces the default, waits for the End marker and then plays the
    /// entry captured at the start. With an empty queue it plays the default unforced.
    /// </summary>
    private IEnumerator ForcePlayNextMusic() {
        if (musicPlaying.Count > 0) {
            MusicPlayingData playingData = musicPlaying[0];

            PlayDefault(bForce: true);

            yield return new WaitUntil(() => { return MUSIC_END; });

            MUSIC_END = false;
            // Checked again because StopMusic may empty the queue during the wait.
            if (musicPlaying.Count > 0) {
                SetJobState(playingData.handle, MusicJobState.Active);
                PlayMusic_Internal(playingData.data);
            }
        }
        else {
            PlayDefault();
        }

        playNextMusicCoroutine = null;
    }

    /// <summary>
    /// Only the front owner can change Music_Job, unless the queue is empty or the call is forced.
    /// </summary>
    public void SetJobState(object handle, MusicJobState musicJob, bool bForce = false) {
        if (!musicInstance.isValid()) {
            return;
        }

        if (musicPlaying.Count == 0 || musicPlaying[0].handle == handle || bForce) {
            musicInstance.setParameterByID(musicJobParameter, (int)musicJob);
        }
    }

    /// <summary>
    /// Example: entering Mall then Disco gives Disco; leaving Disco restores Mall; leaving Mall
    /// gives None.
    /// </summary>
    public void InsideWorldLocation(MusicWorldLocation musicWorldLocation) {
        insideWorldLocations.Add(musicWorldLocation);
        SetWorldLocation_Internal(musicWorldLocation);
    }

    public void OutsideWorldLocation(MusicWorldLocation musicWorldLocation) {
        // Drops the first matching entry only, so a location entered twice needs two exits.
        insideWorldLocations.Remove(musicWorldLocation);
        if (insideWorldLocations.Count > 0) {
            SetWorldLocation_Internal(insideWorldLocations[insideWorldLocations.Count - 1]);
        }
        else {
            SetWorldLocation_Internal(MusicWorldLocation.None);
        }
    }

    private void SetWorldLocation_Internal(MusicWorldLocation musicWorldLocation) {
        if (!musicInstance.isValid()) {
            return;
        }

        // Set on the studio system as a global parameter, not on the music instance.
        RuntimeManager.StudioSystem.setParameterByName(worldLocationParameter, (int)musicWorldLocation);
    }

    /// <summary>
    /// The hide handler is removed in OnDisable; the instance is stopped immediately before it is
    /// released.
    /// </summary>
    private void OnDestroy() {
        HawkSceneManager.onFinishedAllSceneLoadingAsync -= OnLoadingComplete;
        if (musicInstance.isValid()) {
            musicInstance.stop(STOP_MODE.IMMEDIATE);
            musicInstance.release();
        }
    }
}
