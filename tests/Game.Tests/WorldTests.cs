/*
 * Tests the world's systems against a hosted player: missions with their rewards and requirements,
 * the day and night clock, weather, presents, the museum, treasure spots and achievements. Each
 * system is built from bare objects whose private fields are filled through Set before activation,
 * and mission prefabs are registered as engine resources by name. Mission tests call Host first,
 * which puts an empty mission save in place and removes managers that woke too early, so every
 * mission starts from nothing. Results are read from the save manager, the player's money, the
 * achievement manager's queued tokens and global FMOD parameters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// The world's systems: missions, day and night, weather, presents, achievements, the museum and treasure.
/// </summary>
public class WorldTests : GameTest
{
    /// <summary>
    /// Fixed, distinct ids for two missions, one counter variable, two presents and one artifact,
    /// each parsed into a Guid wherever a lookup needs one.
    /// </summary>
    const string MissionA = "0a4c1f52-7d1e-4b8a-9f61-2c3d4e5f6a01", MissionB = "0a4c1f52-7d1e-4b8a-9f61-2c3d4e5f6a02";
    const string Counter = "0a4c1f52-7d1e-4b8a-9f61-2c3d4e5f6b01";
    const string PresentA = "0a4c1f52-7d1e-4b8a-9f61-2c3d4e5f6c01", PresentB = "0a4c1f52-7d1e-4b8a-9f61-2c3d4e5f6c02";
    const string Artifact = "0a4c1f52-7d1e-4b8a-9f61-2c3d4e5f6d01";

    /// <summary>
    /// The host with an empty mission save, as a new world starts. The world's managers are scene objects that wake
    /// after the save is loaded, so those the player's set-up looked up early are taken away.
    /// </summary>
    static PlayerController Host(int money = 0)
    {
        // HostPlayer starts the host with the given money; the mission data is then replaced by an
        // empty save, so no mission counts as done.
        PlayerController player = HostPlayer(money);
        SaveGameManager.Instance.GetActiveSlotData().missionData = new SaveMissionData();
        // Managers found at this point woke before the save; they are destroyed immediately rather
        // than at frame end, so the ones each test adds become the only instances.
        if (WorldMissionManager.InstanceExists)
            UnityEngine.Object.DestroyImmediate(WorldMissionManager.GetRawInstance().gameObject);
        if (PresentManager.InstanceExists)
            UnityEngine.Object.DestroyImmediate(PresentManager.GetRawInstance().gameObject);
        return player;
    }

    /// <summary>A mission prefab as the manager's list holds it: its guid, the missions it waits for, its fields.</summary>
    static T MissionPrefab<T>(string guid, string[] required, params (string field, object value)[] fields) where T : WorldMission
    {
        // The name takes the guid's last two characters, so two prefabs of one type get distinct
        // resource names.
        GameObject go = new GameObject(typeof(T).Name + guid.Substring(guid.Length - 2));
        // The object is kept inactive while the guid, the required missions and the mission's own
        // fields are written, so the mission wakes complete.
        go.SetActive(false);
        Set(go.AddComponent<GUIDComponent>(), "guidString", guid);
        Set(go.AddComponent<WorldMissionRequirement>(), "missionsCompletedRequired", required);
        T mission = go.AddComponent<T>();
        foreach ((string field, object value) in fields)
            Set(mission, field, value);
        // Registered as a resource under its object name.
        Engine.AddResource(go.name, go);
        go.SetActive(true);
        return mission;
    }

    static WorldMissionManager Missions(params WorldMission[] prefabs)
    {
        // The manager wakes with the given prefabs as its mission list, and one frame lets it
        // start the missions whose requirements hold.
        WorldMissionManager manager = Add<WorldMissionManager>("WorldMissionManager", ("missions", prefabs.ToList()));
        Engine.Step(1);
        return manager;
    }

    /// <summary>The achievement requests waiting to be applied (Steam is absent, so they wait for its stats).</summary>
    static IList AchievementTokens() =>
        (IList)typeof(AchievementManager).GetField("tokens", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AchievementManager.Instance);

    static List<WobblyAchievement> QueuedAchievements() =>
        AchievementTokens().Cast<WobblyAchievementToken>().Where(t => t.bUnlock).Select(t => t.achievement).ToList();

    static float FmodParameter(string name)
    {
        // Reads a global parameter from the FMOD Studio system; the call's result code is not
        // checked.
        RuntimeManager.StudioSystem.getParameterByName(name, out float value);
        return value;
    }

    // ---------------------------------------------------------------- missions

    [Fact]
    public void CompletingAMissionSavesItAndStartsTheMissionsThatWaitedForIt()
    {
        Host();
        // B needs A done, so at first only A is running and B has no mission object.
        WorldMissionManager manager = Missions(MissionPrefab<WorldMissionNone>(MissionA, null), MissionPrefab<WorldMissionNone>(MissionB, new[] { MissionA }));
        List<Guid> completed = new List<Guid>();
        manager.AddCompleteCallback(m => completed.Add(m.GetGuid()));
        Assert.Null(manager.GetMission(new Guid(MissionB)));

        // Completion takes effect at once: the save, the callback and the start of B are all seen
        // without a frame step.
        manager.GetActiveMission(new Guid(MissionA)).CompleteMission();

        Assert.True(SaveGameManager.Instance.GetSaveMissionData().IsCompleted(new Guid(MissionA)));
        Assert.Equal(new[] { new Guid(MissionA) }, completed);
        Assert.False(manager.IsMissionActive(new Guid(MissionA)));
        Assert.True(manager.IsMissionActive(new Guid(MissionB)));
        Assert.Empty(exceptions);
    }

    /// <summary>
    /// One variable named count with the Counter id, and one requirement that is met once that
    /// variable is at least target.
    /// </summary>
    static WorldMissionCommon CounterMission(int target) => MissionPrefab<WorldMissionCommon>(MissionA, null,
        ("variables", new[] { new WorldMissionCommonVariable { name = "count", guid = Counter } }),
        ("missionRequirements", new[] { new WorldMissionCommonRequirements { subRequirements = new[] {
            new WorldMissionCommonRequirementData { variableGUIDStr = Counter, compareValue = target, compare = CommonMissionCompareRequirement.GreaterThanEqualTo } } } }));

    static MissionCommonVar CounterVar()
    {
        MissionCommonVar variable = new MissionCommonVar();
        // The fields are private, so the variable is bound to MissionA's Counter through Set;
        // separate variables bound this way read one value, which the requirement test relies on.
        Set(variable, "missionGUID", MissionA);
        Set(variable, "variableGUIDStr", Counter);
        return variable;
    }

    [Fact]
    public void CountingMissionKeepsItsProgressInTheSaveAndCompletesAtItsTarget()
    {
        Host();
        WorldMissionManager manager = Missions(CounterMission(3));
        MissionCommonVar counter = CounterVar();
        // Two increments before the mission is refreshed: the count of 2 stays in the save, and
        // the mission stays active below its target of 3.
        counter.IncrementValue();
        counter.IncrementValue();

        manager.Refresh();
        Engine.Step(1);

        Assert.Equal(2, counter.GetVariable());
        Assert.True(manager.IsMissionActive(new Guid(MissionA)));
        counter.IncrementValue();
        // The third increment reaches 3 >= 3 and completes the mission with no refresh and no
        // frame step.
        Assert.True(manager.IsMissionCompleted(new Guid(MissionA)));
        Assert.Empty(exceptions);
    }

    // A task set up with neither a visibility nor a completion requirement is always on the to-do list, not done.
    [Fact]
    public void CommonMissionTaskWithNoRequirementsIsListedOnTheToDoAsNotDone()
    {
        Host();
        // The task gets the counter variable but neither a visibility nor a completion
        // requirement.
        WorldMissionCommonTask task = new WorldMissionCommonTask();
        Set(task, "variables", new[] { CounterVar() });
        WorldMissionCommon mission = CounterMission(3);
        Set(mission, "missionTasks", new[] { task });
        Missions(mission);

        var tasks = new List<WorldMissionTask>();
        WorldMissionManager.Instance.GetActiveMission(new Guid(MissionA)).GetMissionTasks(tasks);

        // Assert.Single checks that exactly one task is listed and returns it.
        Assert.False(Assert.Single(tasks).IsTaskCompleted());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void RewardsComeWithEachCompletionAndTheOnceOnlyRewardWithTheFirst()
    {
        PlayerController player = Host();
        WorldMissionNone prefab = MissionPrefab<WorldMissionNone>(MissionA, null);
        WorldMissionReward reward = prefab.gameObject.AddComponent<WorldMissionReward>();
        // 10 comes with each completion and 100 only with the first: 0 + 10 + 100 = 110.
        Set(reward, "rewardDatas", new RewardData[] { MoneyReward(10) });
        Set(reward, "rewardDatasOnlyOnce", new RewardData[] { MoneyReward(100) });
        WorldMissionManager manager = Missions(prefab);
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();

        manager.GetActiveMission(new Guid(MissionA)).CompleteMission();
        Assert.Equal(110, employment.GetLocalMoney());

        // A world loaded with the mission already done completes it again, without the once-only reward.
        manager.Refresh();
        // Refresh finds the mission saved as done and completes it again: 110 + 10 = 120.
        Assert.Equal(120, employment.GetLocalMoney());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ARewardComponentDestroyedWhileItsMissionStaysGivesNothingOnCompletion()
    {
        PlayerController player = Host();
        WorldMissionNone prefab = MissionPrefab<WorldMissionNone>(MissionA, null);
        Set(prefab.gameObject.AddComponent<WorldMissionReward>(), "rewardDatas", new RewardData[] { MoneyReward(10) });
        WorldMissionManager manager = Missions(prefab);
        WorldMission mission = manager.GetActiveMission(new Guid(MissionA));

        // Destroy takes effect at the end of the frame, hence the frame stepped before completing.
        UnityEngine.Object.Destroy(mission.GetComponent<WorldMissionReward>());
        Engine.Step(1);
        mission.CompleteMission();

        Assert.Equal(0, player.GetPlayerControllerEmployment().GetLocalMoney());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void MissionCompletedTodayHoldsBackItsDailyFollowerUntilTheNextDay()
    {
        Host();
        // The clock starts at 200 degrees, before the midnight at 270 named below.
        DayNightCycle cycle = Cycle(200f, 100f);
        WorldMissionNone daily = MissionPrefab<WorldMissionNone>(MissionB, new[] { MissionA });
        Set(daily.gameObject.AddComponent<WorldMissionStartDailyRequirement>(), "missionsMustNotBeCompletedToday",
            new[] { new WorldMissionStartDailyRequirementData { missionGuid = MissionA } });
        WorldMissionManager manager = Missions(MissionPrefab<WorldMissionNone>(MissionA, null), daily);

        manager.GetActiveMission(new Guid(MissionA)).CompleteMission();
        // B waits for A and must not follow a mission completed today, so A's completion alone
        // does not start it.
        Assert.Null(manager.GetMission(new Guid(MissionB)));

        Engine.Step(600); // 100 degrees at this speed: past midnight (270)
        Assert.Equal(1, cycle.GetDayNum());
        // Passing midnight begins day 1, and with it B.
        Assert.True(manager.IsMissionActive(new Guid(MissionB)));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void CompletingAMissionUnlocksItsAchievementForTheLocalPlayer()
    {
        Host();
        WorldMissionNone prefab = MissionPrefab<WorldMissionNone>(MissionA, null);
        Set(prefab.gameObject.AddComponent<WorldMissionAchievement>(), "achievement", WobblyAchievement.COMPLETE_ANCIENT_TRIALS);
        WorldMissionManager manager = Missions(prefab);

        manager.GetActiveMission(new Guid(MissionA)).CompleteMission();
        // The frame lets the achievement request reach the manager's queue.
        Engine.Step(1);

        Assert.Equal(new[] { WobblyAchievement.COMPLETE_ANCIENT_TRIALS }, QueuedAchievements());
        Assert.Empty(exceptions);
    }

    [Theory]
    [InlineData(999, new WobblyAchievement[0])]
    [InlineData(1000, new[] { WobblyAchievement.HAVE_1000_IN_THE_BANK })]
    [InlineData(5000, new[] { WobblyAchievement.HAVE_1000_IN_THE_BANK, WobblyAchievement.HAVE_5000_IN_THE_BANK })]
    [InlineData(10000, new[] { WobblyAchievement.HAVE_1000_IN_THE_BANK, WobblyAchievement.HAVE_5000_IN_THE_BANK, WobblyAchievement.HAVE_10000_IN_THE_BANK })]
    public void MoneyInTheBankUnlocksEachThresholdReached(int money, WobblyAchievement[] expected)
    {
        PlayerController player = Host();
        // Requests from the host's set-up are dropped, so only those caused by UpdateMoney remain.
        AchievementTokens().Clear();

        player.GetPlayerControllerEmployment().UpdateMoney(money);

        // Every threshold at or below the money is queued, lowest first: 5000 brings 1000 and 5000
        // but not 10000, and 999 brings none.
        Assert.Equal(expected, QueuedAchievements());
    }

    [Theory]
    [InlineData(CommonMissionCompareRequirement.Equal, false, true, false)]
    [InlineData(CommonMissionCompareRequirement.NotEqual, true, false, true)]
    [InlineData(CommonMissionCompareRequirement.GreaterThan, false, false, true)]
    [InlineData(CommonMissionCompareRequirement.GreaterThanEqualTo, false, true, true)]
    [InlineData(CommonMissionCompareRequirement.LessThan, true, false, false)]
    [InlineData(CommonMissionCompareRequirement.LessThanEqualTo, true, true, false)]
    public void RequirementComparesTheMissionCounterWithItsValue(CommonMissionCompareRequirement compare, bool belowMet, bool atMet, bool aboveMet)
    {
        Host();
        Missions(CounterMission(10));
        // Sets the shared counter to 2 through one fresh variable, while the requirement reads it
        // through another.
        CounterVar().SetVariable(2);
        MissionCommonComponentRequirement requirement = Add<MissionCommonComponentRequirement>("Requirement");
        MissionCommonComponentRequirementData data = new MissionCommonComponentRequirementData { variable = CounterVar(), compare = compare };
        Set(requirement, "requirements", new[] { data });

        // Compares 2 with 3, 2 and 1 in turn, so the counter is below, at and above the value; for
        // LessThan, 2 < 3 holds while 2 < 2 and 2 < 1 do not.
        bool[] met = new[] { 3, 2, 1 }.Select(value => { data.compareValue = value; return requirement.IsRequirementsMet(); }).ToArray();

        Assert.Equal(new[] { belowMet, atMet, aboveMet }, met);
    }

    // ---------------------------------------------------------------- day and night

    static DayNightCycle Cycle(float startTimeOfDay, float speed)
    {
        // Time of day is in degrees, with 90 as noon and 270 as midnight, as the clock-string
        // cases show; the four settings are bare and the skybox material has no shader.
        GameObject go = new GameObject("DayNightCycle");
        go.SetActive(false);
        DayNightCycle cycle = go.AddComponent<DayNightCycle>();
        Set(cycle, "startTimeOfDay", startTimeOfDay);
        Set(cycle, "speed", speed);
        Set(cycle, "skyBoxMaterialShared", new Material((Shader)null));
        Set(cycle, "lightTransform", new GameObject("Sun").transform);
        foreach (string setting in new[] { "morningSettings", "middaySettings", "eveningSettings", "midnightSettings" })
            Set(cycle, setting, new DayNightSetting());
        go.SetActive(true);
        Engine.Step(1);
        return cycle;
    }

    [Fact]
    public void EveningTurnsToNightAndMidnightBeginsTheNextDay()
    {
        HostPlayer(0);
        DayNightCycle cycle = Cycle(170f, 100f);
        List<int> days = new List<int>();
        cycle.onNextDay += days.Add;
        // Starting at 170, the DayNightCycle parameter reads 0.
        Assert.Equal(0f, FmodParameter("DayNightCycle"));

        Engine.Step(240); // 60 degrees
        // 170 + 60 = 230, read with 5 either way; evening sets the parameter to 1, and no day has
        // passed yet.
        Assert.InRange(cycle.GetTimeOfDay(), 225f, 235f);
        Assert.True(cycle.IsEvening());
        Assert.Equal(1f, FmodParameter("DayNightCycle"));
        Assert.Empty(days);

        // Another 60 degrees, to about 290, crosses midnight at 270 and raises onNextDay once,
        // with day 1.
        Engine.Step(240);
        Assert.Equal(new[] { 1 }, days);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ClockWrapsToMorningAfterTheNightAndCountsOneDayPerNight()
    {
        HostPlayer(0);
        DayNightCycle cycle = Cycle(340f, 100f); // a night whose day was counted on its first frame
        List<int> days = new List<int>();
        cycle.onNextDay += days.Add;

        Engine.Step(240); // 60 degrees: 40 after midnight's end
        // 340 + 60 = 400, which wraps to 40: it is morning, the parameter is back to 0, and no new
        // day begins, since this night's was counted at the start.
        Assert.InRange(cycle.GetTimeOfDay(), 35f, 45f);
        Assert.True(cycle.IsMorning());
        Assert.Equal(0f, FmodParameter("DayNightCycle"));
        Assert.Empty(days);

        Engine.Step(960); // 240 degrees more: past the next midnight
        // 40 + 240 = 280 passes the next midnight, so the next event reports day 2.
        Assert.Equal(new[] { 2 }, days);
    }

    [Theory]
    [InlineData(300f, new[] { 1 })] // forward into the night
    [InlineData(50f, new[] { 1 })]  // back to the morning: the midnight between is skipped
    public void ClockSetAcrossMidnightBeginsOneNewDay(float newTime, int[] expected)
    {
        HostPlayer(0);
        // Speed 1 keeps the clock nearly still, so only the jump matters.
        DayNightCycle cycle = Cycle(100f, 1f);
        List<int> days = new List<int>();
        cycle.onNextDay += days.Add;

        // From 100, jumping to 300 crosses 270 going forward; jumping to 50 goes through the wrap,
        // and each counts exactly one day.
        cycle.SetTimeOfDay(newTime);
        Engine.Step(10);

        Assert.Equal(expected, days);
    }

    [Theory]
    [InlineData(45f, "9:00am")]
    [InlineData(90f, "12:00pm")]
    [InlineData(97.5f, "12:30pm")]
    [InlineData(135f, "3:00pm")]
    [InlineData(225f, "9:00pm")]
    [InlineData(277.5f, "12:30am")]
    [InlineData(315f, "3:00am")]
    public void ClockShowsTheHourOfEachQuarterOfTheDay(float timeOfDay, string expected)
    {
        // The day runs 360 degrees over 24 hours, 15 degrees an hour, with 0 at 6am: 97.5 is 90
        // plus 7.5, half an hour past noon, and 277.5 is half an hour past midnight.
        Assert.Equal(expected, DayNightCycle.CalculateTimeString(timeOfDay));
    }

    [Fact]
    public void TimeDisplayOfThePlayersUiFollowsTheTimeOfDayAsFramesPass()
    {
        Prefabs.Register();
        new GameObject("Rewired Input Manager").AddComponent<Rewired.InputManager>();
        Cycle(90f, 10f); // noon, an hour of the clock every ten seconds, in the world the player joins
        // timeText is a private field of the time-and-weather panel inside the player's UI, read
        // through Get.
        UnityEngine.UI.Text time = Get<UnityEngine.UI.Text>(HostPlayer(0).GetPlayerBasedUI().GetComponentInChildren<UIGameplayTimeAndWeather>(), "timeText");

        // The clock's text is worked out on the thread manager's thread and handed back a tenth of a second later.
        void WaitFor(string hour)
        {
            // Up to 200 tries of a 5 ms sleep plus one frame: the sleep gives the worker thread
            // real time, and the frame lets its result be handed back.
            for (int i = 0; i < 200 && !(time.text ?? "").StartsWith(hour); i++)
            {
                System.Threading.Thread.Sleep(5);
                Engine.Step(1);
            }
            // Only the hour is waited for; the pattern then also requires two minute digits and
            // pm.
            Assert.Matches("^" + hour + "[0-5][0-9]pm$", time.text);
        }
        WaitFor("12:");
        // 1200 frames are 20 s, two hours of the clock at this speed, which moves noon to 2pm.
        Engine.Step(1200);
        WaitFor("2:");
        Assert.Empty(exceptions);
    }

    /// <summary>
    /// Rows: a window from 300 to 60 runs through midnight and covers 330 and 30 but not 120; a
    /// window from 60 to 300 covers 120 but not 330.
    /// </summary>
    [Theory]
    [InlineData(300f, 60f, 330f, true)]
    [InlineData(300f, 60f, 30f, true)]
    [InlineData(300f, 60f, 120f, false)]
    [InlineData(60f, 300f, 120f, true)]
    [InlineData(60f, 300f, 330f, false)]
    public void TimeOfDayObjectShowsOnlyWithinItsWindowAcrossMidnight(float from, float to, float time, bool shown)
    {
        HostPlayer(0);
        // Speed 0 holds the clock at whatever time is set below.
        DayNightCycle cycle = Cycle(0f, 0f);
        GameObject lamp = new GameObject("StreetLamp");
        lamp.SetActive(false);
        lamp.AddComponent<StaticObject>();
        TimeOfDayObject timeOfDay = lamp.AddComponent<TimeOfDayObject>();
        Set(timeOfDay, "fromTime", from);
        Set(timeOfDay, "toTime", to);
        Set(timeOfDay, "bDynamicActivation", true);
        lamp.SetActive(true);
        // Frames are stepped after activation and again after the clock is set, and the lamp's own
        // active flag is what gets checked.
        Engine.Step(3);

        cycle.SetTimeOfDay(time);
        Engine.Step(2);

        Assert.Equal(shown, lamp.activeSelf);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void SavedTimeAndWeatherOfTheWorldComeBackOnLoad()
    {
        HostPlayer(0);
        SaveWorldData world = new SaveWorldData();
        // The save entry for the scene being loaded, created if absent, is given time 200 and the
        // second sky.
        world.GetOrAddWorldData(GameInstance.Instance.GetActiveLoadScene(), out SaveWorldDataScene saved);
        saved.timeOfDay = 200f;
        saved.weatherIndex = 1;
        SaveGameManager.Instance.GetActiveSlotData().worldData = world;

        DayNightCycle cycle = Cycle(90f, 100f);
        // The cycle is created at 90 and the sky at index 1 is the heavy rain, so the values
        // asserted below come from the save.
        WeatherSystem weather = Weather(Sky("Clear", WeatherIntensity.None, 0f), Sky("Rain", WeatherIntensity.Heavy, 1f));
        Engine.Step(1);

        Assert.InRange(cycle.GetTimeOfDay(), 200f, 201f);
        Assert.Equal(WeatherIntensity.Heavy, weather.GetRainState());
        Assert.Equal(1f, FmodParameter("IsRaining"));
        Engine.Step(60);
        Assert.Equal(saved.timeOfDay, cycle.GetTimeOfDay());
        Assert.Empty(exceptions);
    }

    // ---------------------------------------------------------------- weather

    static WeatherData Sky(string title, WeatherIntensity rain, float weight, float transitionTime = 10f, bool storm = false)
    {
        WeatherDataScriptableObject data = ScriptableObject.CreateInstance<WeatherDataScriptableObject>();
        data.title = title;
        data.rainState = rain;
        // Fog ends at 1500 for a dry sky and at 600 for any rain.
        data.fogEndDistance = rain == WeatherIntensity.None ? 1500f : 600f;
        data.transitionTime = transitionTime;
        data.bIsStorm = storm;
        data.thunderData = new ThunderData();
        // pickWeight sets how likely this sky is when the weather picks a new one.
        return new WeatherData { data = data, pickWeight = weight };
    }

    static WeatherSystem Weather(params WeatherData[] skies)
    {
        // Minimum and maximum are both 600 s, so no sky expires during a test.
        WeatherSystem weather = Add<WeatherSystem>("WeatherSystem", ("weatherDatas", skies), ("minWeatherTime", 600f), ("maxWeatherTime", 600f));
        Engine.Step(1);
        return weather;
    }

    [Fact]
    public void RainBeginsOnceTheSkyHasTurnedAndStopsAtOnce()
    {
        HostPlayer(0);
        WeatherSystem weather = Weather(Sky("Clear", WeatherIntensity.None, 1f), Sky("Storm", WeatherIntensity.Heavy, 0f, 10f, true));
        List<WeatherIntensity> changes = new List<WeatherIntensity>();
        weather.onRainingStateChanged += changes.Add;

        // Storm is chosen by index despite its weight of 0, and it has a 10 s transition.
        weather.SetWeatherByIndex(1);
        Engine.Step(300); // 5 s of the 10 s transition
        // Halfway through, the storm flag and its FMOD parameter are already set, but rain has not
        // begun and the move is not finished.
        Assert.True(weather.IsStorm());
        Assert.Equal(1f, FmodParameter("IsStorm"));
        Assert.Empty(changes);
        Assert.False(weather.HasMovedToWeather());

        // 330 more frames reach 10.5 s, past the 10 s transition: heavy rain is raised once, and
        // the move is done.
        Engine.Step(330);
        Assert.Equal(new[] { WeatherIntensity.Heavy }, changes);
        Assert.Equal(1f, FmodParameter("IsRaining"));
        Assert.True(weather.HasMovedToWeather());

        weather.SetWeatherByIndex(0);
        // Returning to clear stops the rain within one frame, without waiting on the transition.
        Engine.Step(1);
        Assert.Equal(new[] { WeatherIntensity.Heavy, WeatherIntensity.None }, changes);
        Assert.Equal(0f, FmodParameter("IsRaining"));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ExpiredWeatherGivesWayToOnePickedByWeight()
    {
        HostPlayer(0);
        // The fixed seed makes the pick repeat from run to run; both the minimum and the maximum
        // time are 2 s.
        UnityEngine.Random.InitState(7);
        WeatherData clear = Sky("Clear", WeatherIntensity.None, 0f), rain = Sky("Rain", WeatherIntensity.Light, 1f);
        WeatherSystem weather = Add<WeatherSystem>("WeatherSystem", ("weatherDatas", new[] { clear, rain }), ("minWeatherTime", 2f), ("maxWeatherTime", 2f));
        List<WeatherData> changed = new List<WeatherData>();
        weather.onWeatherChanged += (system, data) => changed.Add(data);

        // At 1 s the first sky, clear, still holds.
        Engine.Step(60);
        Assert.Same(clear, weather.GetCurrentWeatherData());
        // By about 2.2 s it has expired and rain, weighted 1 against clear's 0, has replaced it,
        // with onWeatherChanged fired once.
        Engine.Step(70);

        Assert.Same(rain, weather.GetCurrentWeatherData());
        Assert.Equal(new[] { rain }, changed);
        Assert.Empty(exceptions);
    }

    /// <summary>
    /// The host's player character (the start's prefab), standing at the position.
    /// </summary>
    static PlayerCharacter Character(PlayerController player, Vector3 position)
    {
        PlayerCharacter character = null;
        // The character arrives through the callback; two frames give the spawn time to finish
        // before the player is moved.
        player.ServerSpawnPlayerCharacter(x => character = x);
        Engine.Step(2);
        player.SetPosition(position);
        return character;
    }

    // ---------------------------------------------------------------- presents

    static Present PresentWith(string guid, RewardData reward)
    {
        GameObject go = new GameObject("Present");
        go.SetActive(false);
        Set(go.AddComponent<GUIDComponent>(), "guidString", guid);
        // A trigger sphere, so touching the present is a trigger contact.
        go.AddComponent<SphereCollider>().isTrigger = true;
        Present present = go.AddComponent<Present>();
        Set(present, "rewards", new RewardData[] { reward });
        go.SetActive(true);
        return present;
    }

    [Fact]
    public void PresentTouchedByThePlayerIsSavedRewardedOnceAndCounted()
    {
        Prefabs.Register();
        PlayerController player = Host();
        Collider body = Character(player, Vector3.zero).GetComponentInChildren<PlayerBody>().GetComponent<Collider>();
        // Two presents on the island; the manager is given both ids and the total.
        Add<PresentManager>("PresentManager", ("allPresentsCount", 2), ("presentsGUIDs", new List<string> { PresentA, PresentB }));
        Present present = PresentWith(PresentA, MoneyReward(25));
        PresentWith(PresentB, MoneyReward(25));
        Engine.Step(2);
        PlayerControllerUnlocker unlocker = player.GetPlayerControllerUnlocker();

        // Touch, leave, then touch again: the second touch of a present already unlocked pays
        // nothing more.
        Engine.BeginContact(body, present.GetComponent<Collider>());
        Engine.EndContact(body, present.GetComponent<Collider>());
        Engine.BeginContact(body, present.GetComponent<Collider>());
        Engine.Step(1);

        Assert.Equal(25, player.GetPlayerControllerEmployment().GetLocalMoney());
        Assert.True(unlocker.IsPresentUnlocked(present));
        Assert.Equal(1, unlocker.GetUnlockedPresentCountInActiveScene());
        Assert.False(unlocker.HasUnlockedAllPresentsInActiveScene(out int count, out int of));
        // One of two found, so not all.
        Assert.Equal((1, 2), (count, of));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void LastPresentOnTheIslandUnlocksTheAllPresentsAchievement()
    {
        HawkSceneManager.onPreLoadActiveScene = null; // what earlier tests' music managers left subscribed
        // The active scene becomes WobblyIsland before the host and the presents are set up.
        HawkSceneManager.LoadSceneAsync(new LoadUnloadSceneData("Game/Scenes/WobblyIsland"));
        Engine.Step(1);
        PlayerController player = Host();
        Add<PresentManager>("PresentManager", ("allPresentsCount", 2), ("presentsGUIDs", new List<string> { PresentA, PresentB }));
        Present first = PresentWith(PresentA, MoneyReward(25)), last = PresentWith(PresentB, MoneyReward(25));
        Engine.Step(2);
        AchievementTokens().Clear(); // asked for while the save loaded, before the island's present manager woke

        first.UnlockPresent(player);
        // After the first of two presents no such achievement is queued, and the second completes
        // the island.
        Assert.DoesNotContain(WobblyAchievement.COLLECT_ALL_PRESENTS_ON_WOBBLY_ISLAND, QueuedAchievements());
        last.UnlockPresent(player);

        Assert.True(player.GetPlayerControllerUnlocker().HasUnlockedAllPresentsInActiveScene(out _, out _));
        Assert.Contains(WobblyAchievement.COLLECT_ALL_PRESENTS_ON_WOBBLY_ISLAND, QueuedAchievements());
        Assert.Empty(exceptions);
    }

    // ---------------------------------------------------------------- museum

    [Fact]
    public void ArtifactBroughtToTheMuseumIsFoundAndCompletesItsCollection()
    {
        Prefabs.Register();
        PlayerController player = Host();
        // The player stands 3 along x, away from both the deposit at the origin and the artifact
        // at z 40.
        Character(player, new Vector3(3f, 0f, 0f));
        WorldMissionMuseum museum = MissionPrefab<WorldMissionMuseum>(MissionA, null);
        GameObject shelf = new GameObject("Collection");
        shelf.transform.SetParent(museum.transform);
        MissionMuseumCollectionData collection = shelf.AddComponent<MissionMuseumCollectionData>();
        // One collection that needs the single artifact and pays 500.
        Set(collection, "requiredArtifacts", new[] { Artifact });
        Set(collection, "rewards", new RewardData[] { MoneyReward(500) });
        WorldMissionManager manager = Missions(museum);

        GameObject depositPoint = new GameObject("MuseumDeposit");
        depositPoint.SetActive(false);
        ServerMuseumArtifactDeposit deposit = depositPoint.AddComponent<ServerMuseumArtifactDeposit>();
        GameObject hole = new GameObject("DepositTrigger");
        hole.transform.SetParent(depositPoint.transform);
        hole.AddComponent<BoxCollider>().isTrigger = true;
        ColliderTriggerEvent trigger = hole.AddComponent<ColliderTriggerEvent>();
        // The trigger's events are created empty before the deposit is given the trigger.
        trigger.onTriggerEnter = new ColliderTriggerUnityEvent();
        trigger.onTriggerExit = new ColliderTriggerUnityEvent();
        Set(deposit, "depositTrigger", trigger);
        depositPoint.SetActive(true);

        GameObject artifact = new GameObject("Artifact");
        artifact.SetActive(false);
        Set(artifact.AddComponent<GUIDComponent>(), "guidString", Artifact);
        artifact.AddComponent<DynamicObject>();
        artifact.AddComponent<MuseumArtifact>();
        artifact.AddComponent<Rigidbody>();
        Collider artifactCollider = artifact.AddComponent<BoxCollider>();
        // The artifact starts 40 from the deposit and enters the hole only through the
        // BeginContact below.
        artifact.transform.position = new Vector3(0f, 0f, 40f);
        artifact.SetActive(true);
        Engine.Step(2);

        Engine.BeginContact(artifactCollider, hole.GetComponent<Collider>());
        Engine.Step(1);

        WorldMissionMuseum active = manager.GetFirstActiveMissionByType<WorldMissionMuseum>();
        // The find is recorded on the contact's frame, and the artifact is hidden at once.
        Assert.True(active.HasFound(new Guid(Artifact)));
        Assert.False(artifact.activeSelf);
        // After 90 frames the collection is unlocked, its 500 is added to the player's 0, and the
        // first-collection achievement is queued.
        Engine.Step(90);
        Assert.True(active.GetCollectionDataFromArtifact(new Guid(Artifact)).IsUnlocked());
        Assert.Equal(500, player.GetPlayerControllerEmployment().GetLocalMoney());
        Assert.Contains(WobblyAchievement.COMPLETE_FIRST_MUSEUM_COLLECTION, QueuedAchievements());
        Engine.Step(60);
        // 60 frames later the hidden artifact has been destroyed, as Unity's bool shows.
        Assert.False(artifact);
        Assert.Empty(exceptions);
    }

    // ---------------------------------------------------------------- treasure

    static T Prefab<T>(string name) where T : Component
    {
        // Built inactive and registered as a resource under its name before activation.
        GameObject go = new GameObject(name);
        go.SetActive(false);
        T component = go.AddComponent<T>();
        Engine.AddResource(name, go);
        go.SetActive(true);
        return component;
    }

    [Fact]
    public void TreasureIsDugOnlyBesideTheSpotAndLeavesAMoundWithItsRewards()
    {
        Prefabs.Register();
        PlayerController player = Host();
        // The player stands 10 from the spot at the origin and the other spot lies 40 out, so this
        // spot is the nearest.
        Character(player, new Vector3(10f, 0f, 0f));
        Add<TreasureSpotManager>("TreasureSpotManager");
        TreasureDug mound = Prefab<TreasureDug>("TreasureMound");
        DynamicObject coins = Prefab<DynamicObject>("CoinBag");
        coins.gameObject.AddComponent<Rigidbody>();
        TreasureSpot spot = Add<TreasureSpot>("TreasureSpot", ("treasureDugPrefabs", new[] { mound }),
            ("dugRewards", new[] { new TreasureDugReward { dynamicObjectPrefab = coins } }));
        TreasureSpot other = Add<TreasureSpot>("OtherTreasureSpot");
        other.transform.position = new Vector3(40f, 0f, 0f);
        Engine.Step(2);
        Assert.Same(spot, UnitySingleton<TreasureSpotManager>.Instance.GetNearestTreasureSpot(player.GetPlayerTransform().position, out _));

        // The dig from 10 away does nothing, while the one from 8 succeeds, so the reach lies
        // between the two.
        spot.Dig(player);
        Engine.Step(1);
        Assert.False(spot.HasBeenDug());

        player.SetPosition(new Vector3(8f, 0f, 0f));
        spot.Dig(player);
        Engine.Step(1);

        Assert.True(spot.HasBeenDug());
        TreasureDug dug = UnityEngine.Object.FindObjectOfType<TreasureDug>();
        // The mound is placed at the spot's position, the origin.
        Assert.Equal(Vector3.zero, dug.transform.position);
        // The coin bag copy is found by its name prefix, and it has been thrown upward.
        Rigidbody reward = UnityEngine.Object.FindObjectsOfType<DynamicObject>().Single(x => x.name.StartsWith("CoinBag")).GetComponent<Rigidbody>();
        Assert.True(reward.velocity.y > 0f);
        // A dug spot is no longer offered as the nearest, so the spot at 40 is returned even
        // though the dug one is closer.
        Assert.Same(other, UnitySingleton<TreasureSpotManager>.Instance.GetNearestTreasureSpot(player.GetPlayerTransform().position, out _));
        Engine.Step(70);
        // 70 frames later the dug spot itself is destroyed.
        Assert.False(spot);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void MetalDetectorReadsTheNearestTreasureWhileHeld()
    {
        Prefabs.Register();
        PlayerController player = Host();
        PlayerCharacter character = Character(player, new Vector3(30f, 0f, 0f));
        Add<TreasureSpotManager>("TreasureSpotManager");
        Add<TreasureSpot>("TreasureSpot");
        GameObject prefab = new GameObject("MetalDetector");
        prefab.SetActive(false);
        prefab.AddComponent<DynamicObject>();
        TreasureMetalDetector detectorPrefab = prefab.AddComponent<TreasureMetalDetector>();
        Set(detectorPrefab, "animator", prefab.AddComponent<Animator>());
        Engine.AddResource("MetalDetector", prefab);
        prefab.SetActive(true);
        TreasureMetalDetector detector = null;
        // Spawned 1.75 from the player at 30, with the only treasure spot at the origin.
        NetworkPrefab.SpawnNetworkPrefab(prefab, x => detector = x.GetComponent<TreasureMetalDetector>(), new Vector3(31.75f, 0f, 0f));
        Engine.Step(2);
        Animator animator = detector.GetComponent<Animator>();

        detector.OnPlayerArmGrab(character, null);
        Engine.Step(2);
        Assert.False(detector.IsGrabable());
        // Held about 31.75 from the spot, the detector's Close reading is 0.5.
        Assert.Equal(0.5f, animator.GetFloat("Close"), 3);

        detector.transform.position = new Vector3(2f, 0f, 0f);
        Engine.Step(1);
        // Moved to 2 from the spot, the reading passes 1, so it grows as the treasure nears.
        Assert.True(animator.GetFloat("Close") > 1f);

        detector.OnPlayerArmRelease(character, null);
        Engine.Step(1);
        Assert.True(detector.IsGrabable());
        // Releasing makes the detector grabbable again and switches its animator off.
        Assert.False(animator.enabled);
        Assert.Empty(exceptions);
    }
}
