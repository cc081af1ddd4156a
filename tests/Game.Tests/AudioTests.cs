using System;
using System.Collections.Generic;
using System.Reflection;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class AudioTests : GameTest
{
    /// <summary>
    /// The call's result code is dropped, so a test sees only the value and never whether the
    /// lookup by name succeeded.
    /// </summary>
    private static float Param(EventInstance instance, string name)
    {
        instance.getParameterByName(name, out float value);
        return value;
    }

    private static float Volume(EventInstance instance)
    {
        instance.getVolume(out float volume);
        return volume;
    }

    // A player character as the room triggers hand it on (only its identity counts); inactive, so it does not wake.
    private static PlayerCharacter Player()
    {
        GameObject go = new GameObject("Player");
        go.SetActive(false);
        return go.AddComponent<PlayerCharacter>();
    }

    [Fact]
    public void RoomEmitterPlaysSilentWhileItsRoomIsEmptyAndFadesWithThePlayers()
    {
        Add<WobblySoundRoomManager>("SoundRooms");
        WobblySoundEmitterRoom emitter = Add<WobblySoundEmitterRoom>("HospitalHum");
        Set(emitter, "soundEvent", "event:/Ambience/Hospital_Hum");
        Set(emitter, "soundRoom", SoundRoom.Hospital);
        PlayerCharacter player = Player();

        // Started while nobody is in the Hospital room, the instance is already playing but at
        // volume 0, so it can fade in later without restarting.
        emitter.Play();
        EventInstance instance = emitter.GetEventInstance();
        instance.getPlaybackState(out PLAYBACK_STATE state);
        Assert.Equal(PLAYBACK_STATE.PLAYING, state);
        Assert.Equal(0f, Volume(instance));

        // Entering fades the volume up: the middle band after 30 steps and full after 70 in all.
        // Leaving fades it back to 0 over the same 70 steps.
        WobblySoundRoomManager.PlayerEnterRoom(SoundRoom.Hospital, player);
        Engine.Step(30);
        Assert.InRange(Volume(instance), 0.4f, 0.6f);
        Engine.Step(40);
        Assert.Equal(1f, Volume(instance));

        WobblySoundRoomManager.PlayerExitRoom(SoundRoom.Hospital, player);
        Engine.Step(70);
        Assert.Equal(0f, Volume(instance));

        // Stopping releases the event, so the handle the test still holds reports itself invalid.
        emitter.Stop();
        Assert.False(instance.isValid());
    }

    [Fact]
    public void OccludedRoomSoundKeepsPlayingAndIsMuffledOnlyWhileItsRoomIsEmpty()
    {
        Add<WobblySoundRoomManager>("SoundRooms");
        PlayerCharacter player = Player();

        // With the true argument, the instance starts muffled (occlusion 1) but at full volume,
        // unlike the room emitter above, which starts silent.
        EventInstance instance = WobblySoundRoomManager.CreateInstance(SoundRoom.PowerPlant, true, "event:/Ambience/PowerPlant_Generator");
        Assert.Equal(1f, Param(instance, "SoundRoomOcclusion"));
        Assert.Equal(1f, Volume(instance));

        // A single step is enough for occlusion to follow the room's players, with no fade.
        // Leaving restores occlusion 1, and the volume stays at 1 throughout.
        WobblySoundRoomManager.PlayerEnterRoom(SoundRoom.PowerPlant, player);
        Engine.Step(1);
        Assert.Equal(0f, Param(instance, "SoundRoomOcclusion"));

        WobblySoundRoomManager.PlayerExitRoom(SoundRoom.PowerPlant, player);
        Engine.Step(1);
        Assert.Equal(1f, Param(instance, "SoundRoomOcclusion"));
        Assert.Equal(1f, Volume(instance));
    }

    private static void StepPastAPhysicsStep()
    {
        float fixedTime = Time.fixedTime;
        while (Time.fixedTime == fixedTime)
        {
            Engine.Step(1);
        }
    }

    [Fact]
    public void UfoEngineSpeedIsTheDistanceMovedPerPhysicsStepAndTheBeamIsAParameter()
    {
        PlayerUFOSound sound = Add<PlayerUFOSound>("UFO");
        // The beam is switched on before the engine instance exists, and TractorBeam still reads 0
        // once it does. The same call at 432, made with the engine running, is what sets it to 1.
        sound.SetTractorBeamOn(true);
        sound.SetEngineOn(true);
        EventInstance engine = Get<EventInstance>(sound, "engineInstance");
        Assert.Equal(0f, Param(engine, "TractorBeam"));

        StepPastAPhysicsStep();
        sound.transform.position += new Vector3(0f, 0f, 0.1f);
        StepPastAPhysicsStep();
        // A 0.1 move between two physics steps reads as 10, a factor of 100, checked to three
        // decimals. The next step, with no move, reads 0.
        Assert.Equal(10f, Param(engine, "VehicleSpeed"), 3);
        StepPastAPhysicsStep();
        Assert.Equal(0f, Param(engine, "VehicleSpeed"));

        sound.SetTractorBeamOn(true);
        Assert.Equal(1f, Param(engine, "TractorBeam"));

        sound.SetEngineOn(false);
        Assert.False(engine.isValid());
    }

    /// <summary>
    /// Fixed ids that Music() ties to the Pizza and Race entries of the parameter table (controller
    /// values 50 and 53).
    /// </summary>
    private static readonly Guid Pizza = new Guid("11111111-1111-1111-1111-111111111111");
    private static readonly Guid Race = new Guid("22222222-2222-2222-2222-222222222222");

    private static MusicManager Music()
    {
        MusicControllerParametersData data = ScriptableObject.CreateInstance<MusicControllerParametersData>();
        Set(data, "paramDatas", new List<MusicControllerParamData>
        {
            new MusicControllerParamData { title = "Pizza", index = 50, guid = Pizza.ToString() },
            new MusicControllerParamData { title = "Race", index = 53, guid = Race.ToString() },
        });
        // The parameter table is put where the resources can load it, and a loading canvas is
        // added, before the music manager exists. One step then lets the manager start up.
        Engine.AddResource("ScriptableObject/Data/MusicControllerParametersData", data);
        Add<UILoadingCanvas>("Loading-Canvas");
        MusicManager music = Add<MusicManager>("Music");
        Engine.Step(1);
        return music;
    }

    [Fact]
    public void QueuedMusicWaitsForTheHeadToStopThenForTheEndMarkerOfTheDefault()
    {
        MusicManager music = Music();
        EventInstance instance = Get<EventInstance>(music, "musicInstance");
        object pizzaJob = new object(), race = new object();

        // Pizza starts at once (controller 50), and Race waits behind it in the queue.
        music.PlayMusic(pizzaJob, Pizza);
        music.PlayMusic(race, Race);
        Assert.Equal(50f, Param(instance, "Music_Controller"));

        // Job state drives Music_Job for the playing head only: Failed on the queued Race leaves
        // it at 0, and Success on Pizza sets 2.
        music.SetJobState(race, MusicManager.MusicJobState.Failed);
        Assert.Equal(0f, Param(instance, "Music_Job"));
        music.SetJobState(pizzaJob, MusicManager.MusicJobState.Success);
        Assert.Equal(2f, Param(instance, "Music_Job"));

        // Stopping the head drops the controller to 0, the default, within five steps. Race starts
        // only after the default's End timeline marker fires, and then it plays at 53 with
        // Music_Job reset to 0.
        music.StopMusic(pizzaJob);
        Engine.Step(5);
        Assert.Equal(0f, Param(instance, "Music_Controller"));

        FMOD.StandIn.Host.FireTimelineMarker(instance, "End", 0);
        Engine.Step(1);
        Assert.Equal(53f, Param(instance, "Music_Controller"));
        Assert.Equal(0f, Param(instance, "Music_Job"));
    }

    [Fact]
    public void WorldLocationsStackSoLeavingOneFallsBackToTheLastStillEntered()
    {
        MusicManager music = Music();
        float Location()
        {
            RuntimeManager.StudioSystem.getParameterByName("Music_WorldLocation", out float value);
            return value;
        }

        // Entering Mall and then Arcade shows Arcade. Leaving Arcade falls back to Mall, and
        // leaving both gives 0 on the global parameter.
        music.InsideWorldLocation(MusicManager.MusicWorldLocation.Mall);
        music.InsideWorldLocation(MusicManager.MusicWorldLocation.Arcade);
        Assert.Equal((float)MusicManager.MusicWorldLocation.Arcade, Location());

        music.OutsideWorldLocation(MusicManager.MusicWorldLocation.Arcade);
        Assert.Equal((float)MusicManager.MusicWorldLocation.Mall, Location());

        music.OutsideWorldLocation(MusicManager.MusicWorldLocation.Mall);
        Assert.Equal(0f, Location());
    }
}
