/*
 * Drives the scene's day–night cycle. It advances a tick counter on the server (or in the editor)
 * and maps it to an angle from 0 to 360. From that angle it rotates the light transform, fades the
 * sun and moon lights, blends skybox, fog and ambient settings between four keyed settings, and
 * formats a clock string on a worker thread. Each frame, camera pre-cull and post-render callbacks
 * swap in per-local-player fog, light and shadow values. The global state is restored after each
 * camera renders. A new day is counted once per cycle when the angle first reaches 270, and all
 * peers are told by RPC.
 */
using UnityEngine;
using Rewired;
using HawkNetworking;
using FMODUnity;

/// <summary>
/// DayNightCycle
/// Replicates the DayNightCycle, sun rotation base don world time
/// </summary>
[ExecuteInEditMode, RequireComponent(typeof(DayNightCycleNetwork))]
public class DayNightCycle : HawkNetworkBehaviour
{
    public delegate void OnDayNightTimeStringUpdated(string timeString);
    public delegate void OnDayNightTimeUpdated(float timeOfDay);
    public delegate void OnNextDay(int dayNum);

	private static DayNightCycle instance;

	/// <summary>
	/// Invoked on every UpdateTimeOfDay call, even when the angle did not change, so listeners must
	/// tolerate repeated values.
	/// </summary>
	public OnDayNightTimeUpdated onDayNightTimeUpdated;
	public OnDayNightTimeStringUpdated onDayNightTimeStringUpdated;
	public OnNextDay onNextDay;
	/// <summary>
	/// Fired only on a transition between day (0 to 180) and night, not every frame.
	/// </summary>
	public HawkAction onNight = new HawkAction();
	public HawkAction onDay = new HawkAction();

    /// <summary>
    /// Fog end distances below this (500) halve the default light intensities and, with less than
    /// or equal, remove outdoor shadows per camera.
    /// </summary>
    public const float ShadowFogMin = 500f;
    private const float FogFillMin = 200f;
    private const float FogFillMax = 2000f;

    private static readonly int SkyboxTintid = Shader.PropertyToID("_Tint");
	private static readonly int SkyboxLightEulers = Shader.PropertyToID("_LightEulers");
	private static readonly int SkyboxStarsVisibility = Shader.PropertyToID("_StarsVisibility");
	private static readonly int SkyboxFogFill = Shader.PropertyToID("_FogFill");

	/// <summary>
	/// Stored in degrees; SetTimeOfDay overwrites it, so it also acts as the last explicitly set
	/// time.
	/// </summary>
	[Header("DayNightCycle")]
	[Range(0f, 360f)]
	[Tooltip("0 = Morning, 90 = Midday, 180 = Evening, 270 = Midnight")]
	[SerializeField]
	private float startTimeOfDay = 90f;

	/// <summary>
	/// Scales tick growth; at 1 a full 360-degree cycle takes 2400 seconds of play time (see
	/// Update).
	/// </summary>
	[Range(0f, 100f)]
	[SerializeField]
	private float speed = 1f;

	[Header("Settings")]
	[SerializeField]
	private float cameraShadowCullingDistance = 300f;

    [Header("FMOD")]
    [ParamRef]
    [SerializeField]
    private string dayNightParameter = "DayNightCycle";

	[SerializeField]
	private Transform lightTransform;

	[SerializeField]
	private Light sunLight;

	[SerializeField]
	private Light moonLight;

	[SerializeField]
	private LensFlare sunFlare;

	[SerializeField]
	private Material skyBoxMaterialShared;

	[SerializeField]
	private DayNightSetting morningSettings;

	[SerializeField]
	private DayNightSetting middaySettings;

	[SerializeField]
	private DayNightSetting eveningSettings;

	[SerializeField]
	private DayNightSetting midnightSettings;

    private PlayerAmbientManager ambientManager;
	private Material skyBoxMaterial;

	/// <summary>
	/// Internal clock in tick units where 60 ticks equal 90 degrees, so 240 ticks is one full day.
	/// </summary>
	private float timeTickTok;
	private float timeOfDay;
	private int dayNum;

	/// <summary>
	/// Are lighting settings set to day time?
	/// </summary>
	private bool bisDayTime;

	/// <summary>
	/// Smoothed 0 to 1 star amount, eased toward 0 by day and 1 by night in Lerp.
	/// </summary>
	private float starVisibility;

	private float sunLightIntensityDefault;
    private float moonLightIntensityDefault;

    private float sunShadowStrengthDefault;
    private float moonShadowStrengthDefault;

    /// <summary>
    /// One is used for the overall setting the light without affecting players overriding the settings
    /// The other is used to reganerate player's starting intensity when they don't overridde
    /// </summary>
    private float currentSunLightIntensity;
    private float currentMoonLightIntensity;
	private string timeString;
    private float sunFlareMaxBrightness;

    private Color currentSkyboxTint;

    // Per player lighting settings
    private float[] playersShadowStrength_Sun;
    private float[] playersShadowStrength_Moon;
    private bool[] bPlayersShowLight;
    /// <summary>
    /// Per-player values smoothed over frames in OnCameraPreCull, indexed by local player id; only
    /// allocated in play mode.
    /// </summary>
    private float[] playersLightIntensity_Sun;
    private float[] playersLightIntensity_Moon;

    // Per player fog settings
    private bool[] bPlayerOverrideFogColor;
    private Color[] playerOverrideFogColor;
    private Color[] playerCurrentFogColor;

    /// <summary>
    /// Per player light overrides
    /// </summary>
    private Light[] playersOverrideLight;

    private Color fogBlendColor;
    private bool bUseFogBlendColor;

	private SaveWorldDataScene saveWorldScene;
	private HawkNetworkManager networkManager;
    /// <summary>
    /// RPC id assigned in RegisterRPCs and used by ServerTriggerNextDay.
    /// </summary>
    private byte RPC_CLIENT_ON_NEXT_DAY;
    /// <summary>
    /// Latches once the angle passes 270 so the next day is counted once; cleared when the angle
    /// drops below 270 again.
    /// </summary>
    private bool bNextDaySent;

    /// <summary>
    /// Reports only the cached static and never searches the scene, unlike Instance.
    /// </summary>
    public static bool InstanceExists
    {
        get
        {
            return instance;
        }
    }

    /// <summary>
    /// Lazily searches the scene when the cache is empty; this getter is the only shown place that
    /// fills the static field.
    /// </summary>
    public static DayNightCycle Instance
    {
        get
        {
            if (!instance)
            {
                instance = FindObjectOfType<DayNightCycle>();
            }

            return instance;
        }
    }

	/// <summary>
	/// Runs in the editor as well as in play mode, so network and per-player state is only set up
	/// when playing.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();

		// Works on a copy of the shared skybox material so runtime property changes do not modify
		// the asset.
		skyBoxMaterial = new Material(skyBoxMaterialShared);
        if (Application.isPlaying)
        {
			networkManager = HawkNetworkManager.DefaultInstance;
            // One slot per Rewired player, indexed later by local player id; a controller whose id
            // is outside this count would index out of range.
            playersShadowStrength_Sun = new float[ReInput.players.playerCount];
            playersShadowStrength_Moon = new float[ReInput.players.playerCount];
            bPlayersShowLight = new bool[ReInput.players.playerCount];
            playersLightIntensity_Sun = new float[ReInput.players.playerCount];
            playersLightIntensity_Moon = new float[ReInput.players.playerCount];
            playersOverrideLight = new Light[ReInput.players.playerCount];
            bPlayerOverrideFogColor = new bool[ReInput.players.playerCount];
            playerOverrideFogColor = new Color[ReInput.players.playerCount];
            playerCurrentFogColor = new Color[ReInput.players.playerCount];
            // Players start with the global light shown; Hide turns it off per player.
            for (int i = 0; i < bPlayersShowLight.Length; ++i)
            {
                bPlayersShowLight[i] = true;
            }
        }

        if (sunFlare)
        {
            sunFlareMaxBrightness = sunFlare.brightness;
        }

        if (sunLight)
        {
            sunShadowStrengthDefault = sunLight.shadowStrength;
        }

        if (moonLight)
        {
            moonShadowStrengthDefault = moonLight.shadowStrength;
        }

        // Must follow the shadow-strength reads above and run before the skybox is assigned, so
        // the first frame already has a computed tint and fog.
        ApplyStartTimeOfDay();

        RenderSettings.skybox = skyBoxMaterial;
		
		if (Application.isPlaying)
        {
            ambientManager = PlayerAmbientManager.Instance;
		}

        if (sunLight)
        {
            // Placeholder values; UpdateTimeOfDay recomputes both defaults from the fog distance
            // on every call.
            sunLightIntensityDefault = 1.0f;
        }
        if (moonLight)
        {
            moonLightIntensityDefault = 1.0f;
        }

		timeString = CalculateTimeString(timeOfDay);
        InitializeShadowCulling();
    }

	/// <summary>
	/// Applies current graphics settings right away, then listens for later changes; camera
	/// callbacks are only hooked when a camera manager exists at enable time.
	/// </summary>
	private void OnEnable()
	{
        // Apply any settings changes
		if (Application.isPlaying)
        {
            OnApplySettings();
            SaveGameManager.onApplySettings += OnApplySettings;

			if (GameplayCameraManager.Instance)
			{
	            GameplayCameraManager.Instance.onCameraPreCull.AddCallback(OnCameraPreCull);
	            GameplayCameraManager.Instance.onCameraPostRender.AddCallback(OnCameraPostRender);
			}
		}
	}

	/// <summary>
	/// Checks InstanceExists rather than Instance so disabling during teardown does not search the
	/// scene.
	/// </summary>
	private void OnDisable()
	{
		if (Application.isPlaying)
		{
            SaveGameManager.onApplySettings -= OnApplySettings;
			if (GameplayCameraManager.InstanceExists)
	        {
	            GameplayCameraManager.Instance.onCameraPreCull.RemoveCallback(OnCameraPreCull);
	            GameplayCameraManager.Instance.onCameraPostRender.RemoveCallback(OnCameraPostRender);
			}
		}
	}

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // Stores the id so next-day notifications can be sent to every peer.
        RPC_CLIENT_ON_NEXT_DAY = networkObject.RegisterRPC(ClientOnNextDay);
    }

    /// <summary>
    /// Only the server restores the saved time for the active scene; clients receive time through
    /// DayNightCycleNetwork.
    /// </summary>
    protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

        if (networkObject.IsServer())
        {
            SaveSlotInfoData data = SaveGameManager.Instance.GetActiveSlotData();
            if (data != null)
            {
                if (data.worldData != null)
                {
                    LoadScene currentScene = GameInstance.Instance.GetActiveLoadScene();
                    if (data.worldData.GetOrAddWorldData(currentScene, out saveWorldScene))
                    {
                        // Keeps saveWorldScene, so from here on every UpdateTimeOfDay writes the
                        // current angle back into the save data.
                        SetTimeOfDay(saveWorldScene.timeOfDay);
                    }
                }
            }
        }
	}

	private void InitializeShadowCulling()
	{
	}

	/// Simulate time of day and update object rotations
	private void Update()
	{
        // Only calculate time on server
		if (Application.isPlaying && networkManager.IsConnected())
		{
			// Connected clients return here and skip all lighting updates in this method; their
			// angle is pushed in by DayNightCycleNetwork instead.
			if (networkObject == null || !networkObject.IsServer())
			{
				return;
			}
		}

        // Only Append Time On Playing
		if (Application.isPlaying)
		{
			// With speed 1 the tick grows by 0.1 per second, which is 0.15 degrees per second.
			timeTickTok += speed * Time.deltaTime * 0.1f;
		}

        // Lighting and time are recomputed only on even frames, halving the cost.
        if (Time.frameCount % 2 == 0)
        {
            // Converts ticks to degrees, for example 60 ticks gives 90 (midday).
            float newTimeOfDay = (timeTickTok / 60.0f) * 90.0f;
            UpdateTimeOfDay(newTimeOfDay);
        }

        // On Day End Reset Clock
		if (timeOfDay >= 360f)
		{
            // Wraps the day after the angle reaches 360; the next even frame recomputes the angle
            // from 0.
            timeTickTok = 0;
		}

        // Register Next Day Event On Midnight
		if (timeOfDay >= 270f)
		{
            // Reaching midnight (270) counts the new day once; bNextDaySent blocks repeats until
            // the angle drops below 270 after the wrap.
            if (!bNextDaySent)
            {
                bNextDaySent = true;
				ServerTriggerNextDay();
			}
		}
        else
        {
            bNextDaySent = false;
        }
	}

	/// <summary>
	/// Increments and broadcasts the day counter only on the server; on clients the call is a no-op
	/// and dayNum comes from the network packet.
	/// </summary>
	private void ServerTriggerNextDay()
	{
		if (networkObject != null && networkObject.IsServer())
		{
			++dayNum;
			networkObject.SendRPC(RPC_CLIENT_ON_NEXT_DAY, RPCRecievers.All, (uint)dayNum);
        }
	}

	private void OnUpdateTimeOfDayStringCompleted(string timeString)
	{
		this.timeString = timeString;
	}

	/// <summary>
	/// Only the sun flare toggle is read from the graphics settings here.
	/// </summary>
	private void OnApplySettings()
	{
		if (!SaveGameManager.Instance)
            return;

        SaveGraphicsData data = SaveGameManager.Instance.GetGraphicsData();
        if (data != null)
        {
            if (sunFlare)
            {
                sunFlare.enabled = data.bSunFlare;
            }
        }
    }

	/// <summary>
	/// Central entry for both the local clock and network updates: stores the angle, rotates the
	/// light, detects day and night changes, fades sun and moon, and blends the keyed settings.
	/// </summary>
	public void UpdateTimeOfDay(float timeOfDay, bool bSetLighTransform = true)
	{
		bool bTimeChanged = timeOfDay != this.timeOfDay;
        this.timeOfDay = timeOfDay;
		// Keeps the save data in sync after NetworkStart has found the scene record.
		if (saveWorldScene != null)
		{
			saveWorldScene.timeOfDay = timeOfDay;
		}

		// Only a changed angle requests a new clock string; the string arrives later from the
		// worker thread, so timeString can lag one request behind.
		if (bTimeChanged)
		{
            UpdateTimeString(timeOfDay);
        }
        onDayNightTimeUpdated?.Invoke(timeOfDay);
        onDayNightTimeStringUpdated?.Invoke(timeString);
        
        Vector3 newEulers = new Vector3(timeOfDay, 0, 0);
		if (bSetLighTransform && lightTransform != null)
		{
			lightTransform.transform.localEulerAngles = newEulers;
		}

		// 0 to 180 inclusive counts as day, so both 0 and 180 are day and (180, 360] is night.
		bool bNewDayTime = timeOfDay >= 0 && timeOfDay <= 180;
		if (bisDayTime != bNewDayTime)
		{
			bisDayTime = bNewDayTime;

			if (bisDayTime)
			{
				// Yay, it's day :D
                OnDay();
			}
			else
			{
				// It's night :(
                OnNight();
            }
		}

		// Lights aim for half intensity when fog ends before 500 units, otherwise full.
		sunLightIntensityDefault = moonLightIntensityDefault = RenderSettings.fogEndDistance < ShadowFogMin ? 0.5f : 1.0f;
		if (moonLight != null && sunLight != null)
        {
            // Restores the global fade values because OnCameraPreCull overwrote the lights'
            // intensity with per-player values during the last render.
            moonLight.intensity = currentMoonLightIntensity;
            sunLight.intensity = currentSunLightIntensity;

            // Each call moves a 10 * deltaTime fraction toward the target, so the switch fades
            // over several frames rather than snapping.
            if (bNewDayTime)
            {
                // Fade out moon
                moonLight.intensity = Mathf.Lerp(moonLight.intensity, 0.0f, Time.deltaTime * 10.0f);

                // Fade in sun
                sunLight.intensity = Mathf.Lerp(sunLight.intensity, sunLightIntensityDefault, Time.deltaTime * 10.0f);
                sunLight.enabled = true;
                // In the editor the fading light is switched off at once; in play mode it stays on
                // until its intensity drops below 0.01.
                moonLight.enabled = Application.isPlaying && moonLight.intensity >= 0.01f;
            }
            else
            {
                // Fade in moon
                moonLight.intensity = Mathf.Lerp(moonLight.intensity, moonLightIntensityDefault, Time.deltaTime * 10.0f);

                // Fade out sun
                sunLight.intensity = Mathf.Lerp(sunLight.intensity, 0.0f, Time.deltaTime * 10.0f);
                moonLight.enabled = true;
                sunLight.enabled = Application.isPlaying && sunLight.intensity >= 0.01f;
            }

            // Saves the faded global values for the next call and for the per-player targets in
            // OnCameraPreCull.
            currentMoonLightIntensity = moonLight.intensity;
            currentSunLightIntensity = sunLight.intensity;
        }

		// Checked in order, so shared boundaries go to the earlier segment; 90 counts as morning,
		// blended fully to midday settings.
		if (IsMorning())
		{
			// Progress through the 90-degree segment; for example 45 gives 1 - 45/90 = 0.5,
			// halfway between morning and midday.
			float morningTime = (1.0f - ((90.0f - timeOfDay) / 90.0f));
			Lerp(morningSettings, middaySettings, morningTime);
        }
        else if (IsMidday())
		{
			float middayTime = (1.0f - ((180.0f - timeOfDay) / 90.0f));
			Lerp(middaySettings, eveningSettings, middayTime);
        }
        else if (IsEvening())
		{
			float eveningTime = (1.0f - ((270.0f - timeOfDay) / 90.0f));
			Lerp(eveningSettings, midnightSettings, eveningTime);
		}
		else if (IsMidnight())
		{
			float midnightTime = (1.0f - ((360.0f - timeOfDay) / 90.0f));
			Lerp(midnightSettings, morningSettings, midnightTime);
		}
	}

    /// <summary>
    /// The globally computed fog colour saved before a camera renders and restored after, so
    /// per-player colours do not feed back into Lerp.
    /// </summary>
    private Color currentFrameFog;

    /// <summary>
    /// Called before each gameplay camera culls; swaps fog colour, light intensities and shadow
    /// strengths to that camera's local player's smoothed values, then OnCameraPostRender puts the
    /// fog back.
    /// </summary>
    private void OnCameraPreCull(GameplayCamera gameplayCamera)
    {
        currentFrameFog = RenderSettings.fogColor;

        if (moonLight != null && sunLight != null)
        {
            PlayerController playerController = gameplayCamera.GetPlayerController();
            if (playerController == null) return;

            GameplayCameraIndoorOutdoor gameplayIndoorOutdoor = gameplayCamera.GetGameplayCameraIndoorOutdoor();
            if (gameplayIndoorOutdoor == null) return;

            // Per player lighting
            int localPlayerId = playerController.GetLocalPlayerid();

            // This should really be a user requirement
            bool bIsFoggy = RenderSettings.fogEndDistance <= ShadowFogMin;

            // Indoors always keeps shadows, and outdoors loses them only in heavy fog.
            bool bIndoors = gameplayIndoorOutdoor.IsIndoors();

            // If the fog is high, don't show outdoor shadows (hack: only works for high fog)
            // Note, we purely control the light's objects super low for performance since we don't have a shadow caster that only goes to a certain length
            bool bShowShadowSun = (!bIsFoggy || bIndoors);
            bool bShowShadowMoon = (!bIsFoggy || bIndoors);
            // Hidden players, and players with an override light, have the global sun and moon
            // faded out for their camera.
            bool bShowLight = bPlayersShowLight[localPlayerId];

            Light overrideLight = playersOverrideLight[localPlayerId];
            bool bHasOverrideLight = overrideLight;

            Color playerCurrentFogColor = this.playerCurrentFogColor[localPlayerId];
            // Each player's fog eases toward either their override colour or the global colour at
            // a 10 * deltaTime fraction per frame.
            Color targetFogColor = bPlayerOverrideFogColor[localPlayerId] ? playerOverrideFogColor[localPlayerId] : currentFrameFog;
            this.playerCurrentFogColor[localPlayerId] = playerCurrentFogColor = Color.Lerp(playerCurrentFogColor, targetFogColor, Time.deltaTime * 10.0f);
            RenderSettings.fogColor = playerCurrentFogColor;

            // Per-player intensities ease toward the global faded values at a slower 2 * deltaTime
            // rate.
            if (bShowLight && !bHasOverrideLight)
            {
                playersLightIntensity_Sun[localPlayerId] = Mathf.Lerp(playersLightIntensity_Sun[localPlayerId], currentSunLightIntensity, Time.deltaTime * 2.0f);
                playersLightIntensity_Moon[localPlayerId] = Mathf.Lerp(playersLightIntensity_Moon[localPlayerId], currentMoonLightIntensity, Time.deltaTime * 2.0f);
            }
            else
            {
                playersLightIntensity_Sun[localPlayerId] = Mathf.Lerp(playersLightIntensity_Sun[localPlayerId], 0.0f, Time.deltaTime * 2.0f);
                playersLightIntensity_Moon[localPlayerId] = Mathf.Lerp(playersLightIntensity_Moon[localPlayerId], 0.0f, Time.deltaTime * 2.0f);
                // Takes the larger of the two fading global intensities.
                float overrideLightIntensity = playersLightIntensity_Moon[localPlayerId];
                if (overrideLightIntensity < playersLightIntensity_Sun[localPlayerId])
                {
                    overrideLightIntensity = playersLightIntensity_Sun[localPlayerId];
                }

                if (bHasOverrideLight)
                {
                    // The override light rises as the global light falls; for example with the
                    // larger global value at 0.3, the override light gets 0.7.
                    overrideLight.intensity = 1.0f - overrideLightIntensity;
                    overrideLight.enabled = true;
                }
            }

            if (bShowShadowSun)
            {
                playersShadowStrength_Sun[localPlayerId] = Mathf.Lerp(playersShadowStrength_Sun[localPlayerId], sunShadowStrengthDefault, Time.deltaTime * 2.0f);
            }
            else
            {
                playersShadowStrength_Sun[localPlayerId] = Mathf.Lerp(playersShadowStrength_Sun[localPlayerId], 0.0f, Time.deltaTime * 2.0f);
            }

            if (bShowShadowMoon)
            {
                playersShadowStrength_Moon[localPlayerId] = Mathf.Lerp(playersShadowStrength_Moon[localPlayerId], moonShadowStrengthDefault, Time.deltaTime * 2.0f);
            }
            else
            {
                playersShadowStrength_Moon[localPlayerId] = Mathf.Lerp(playersShadowStrength_Moon[localPlayerId], 0.0f, Time.deltaTime * 2.0f);
            }

            // Writes this player's values into the shared lights; the next camera overwrites them
            // and UpdateTimeOfDay restores the global intensities.
            moonLight.shadowStrength = playersShadowStrength_Moon[localPlayerId];
            sunLight.shadowStrength = playersShadowStrength_Sun[localPlayerId];
            moonLight.intensity = playersLightIntensity_Moon[localPlayerId];
            sunLight.intensity = playersLightIntensity_Sun[localPlayerId];

            // Lights below 0.01 are disabled for this camera to avoid rendering near-invisible
            // light.
            sunLight.enabled = sunLight.intensity >= 0.01f;
            moonLight.enabled = moonLight.intensity >= 0.01f;
        }
    }

    /// <summary>
    /// Restores global fog and switches the player's override light off again, so it only lights
    /// that player's camera.
    /// </summary>
    private void OnCameraPostRender(GameplayCamera gameplayCamera)
    {
        RenderSettings.fogColor = currentFrameFog;

        PlayerController playerController = gameplayCamera.GetPlayerController();
        if (playerController == null) return;

        int localPlayerId = playerController.GetLocalPlayerid();

        Light overrideLight = playersOverrideLight[localPlayerId];
        if (overrideLight)
        {
            overrideLight.enabled = false;
        }
    }

    /// <summary>
    /// Sets the FMOD parameter to 0 for day and 1 in OnNight, then notifies listeners.
    /// </summary>
    void OnDay()
    {
        RuntimeManager.StudioSystem.setParameterByName(dayNightParameter, 0);
        onDay?.Invoke();
    }

    void OnNight()
    {
        RuntimeManager.StudioSystem.setParameterByName(dayNightParameter, 1);
        onNight?.Invoke();
	}

	/// <summary>
    /// Lerp between two DayNightCycle settings
	/// </summary>
    /// <param name="from">From settings</param>
    /// <param name="to">To Settings</param>
    /// <param name="progress">Progress between two settings (0-1)</param>
    private void Lerp(DayNightSetting from, DayNightSetting to, float progress)
	{
		// Writes directly into the per-instance skybox copy made in Awake.
		Material mat = skyBoxMaterial;

		////////////////////////////////////////
		// Make Moon/Stars Visible
		////////////////////////////////////////
		if (IsDayFast())
		{
            // Eases by a deltaTime fraction per call, so stars fade in or out over seconds after
            // the day flag flips.
            starVisibility = Mathf.Lerp(starVisibility, 0f, Time.deltaTime);
        }
		else
		{
            starVisibility = Mathf.Lerp(starVisibility, 1f, Time.deltaTime);
        }

		////////////////////////////////////////
		// Lerp skybox gradient with set posses
		////////////////////////////////////////
		if (from.lightCurve != null)
		{
			// An optional curve on the starting setting reshapes linear progress before all colour
			// blends below.
			progress = from.lightCurve.Evaluate(progress);
		}

		currentSkyboxTint = Color.Lerp(from.skyboxTint, to.skyboxTint, progress);
        currentSkyboxTint.a = 1.0f;

		// Update shader properties
		mat.SetVector(SkyboxLightEulers, lightTransform.eulerAngles);
		// Alpha was forced to 1 above so the tint never becomes transparent.
		mat.SetColor(SkyboxTintid, currentSkyboxTint);
		mat.SetFloat(SkyboxStarsVisibility, starVisibility);

		////////////////////////////////////////
		// Lerp fog color
		////////////////////////////////////////
		float skyboxFogFill;
		// Maps fog end distance to a 0 to 1 fill. Below 200 the fill is full; at 1100 it is 1 -
		// 900/1800 = 0.5. At 2000 or more it is 0, because the distance is clamped to 2000.
		if (RenderSettings.fogEndDistance < FogFillMin) skyboxFogFill = 1.0f;
		else
		{
            float smallestFog = Mathf.Clamp(RenderSettings.fogEndDistance, 0, FogFillMax);
            skyboxFogFill = 1.0f - (smallestFog - FogFillMin) / (FogFillMax - FogFillMin);
        }
        mat.SetFloat(SkyboxFogFill, skyboxFogFill);

        Color newFogCol = Color.Lerp(from.fogColour, to.fogColour, progress);
        if (bUseFogBlendColor)
        {
            // When enabled, the keyed fog colour is mixed half-and-half with the blend colour.
            newFogCol = Color.Lerp(newFogCol, fogBlendColor, 0.5f);
        }
        // Eases the actual fog toward the target instead of setting it, so fog changes lag by a
        // few frames.
        Color newFogColLerp = Color.Lerp(RenderSettings.fogColor, newFogCol, Time.deltaTime * 2.0f);
        RenderSettings.fogColor = newFogColLerp;

		////////////////////////////////////////
		// Lerp ambient lighting
		////////////////////////////////////////
		Color newAmbient = Color.Lerp(from.ambientLight, to.ambientLight, progress);
        if (Application.isPlaying && sunFlare)
        {
            // Heavier fog dims the flare; with full fill (fog under 200) the flare brightness is
            // 0.
            sunFlare.brightness = (1.0f - skyboxFogFill) * sunFlareMaxBrightness;
            sunFlare.color = newFogColLerp;
        }
		// When an ambient manager exists it owns the ambient colour; otherwise the render setting
		// is written directly.
		if (ambientManager)
		{
            ambientManager.SetDefault(newAmbient);
        }
        else
        {
            RenderSettings.ambientSkyColor = newAmbient;
		}
    }

    /// <summary>
    /// Static state shared with the worker thread; only one string calculation is in flight at a
    /// time.
    /// </summary>
    private static bool bUpdatingTimeString = false;
    private static float threadTimeOfDay;
	private static string threadTimeString;

    private static void UpdateTimeString(float timeOfDay)
    {
        // Requests made while a calculation is running are dropped, not queued.
        if (bUpdatingTimeString) return;

        bUpdatingTimeString = true;
        threadTimeOfDay = timeOfDay;
		ThreadManager.Run(threadUpdateTimeString);
    }

    private static System.Action threadUpdateTimeString = new System.Action(StaticThreadUpdateTime);
    private static System.Action mainUpdatedTimeString = new System.Action(StaticMainUpdatedTime);

    /// <summary>
    /// Runs on a ThreadManager thread, then hands the result back to the main thread.
    /// </summary>
    private static void StaticThreadUpdateTime()
    {
        threadTimeString = CalculateTimeString(DayNightCycle.threadTimeOfDay);
		MainThreadManager.Run(mainUpdatedTimeString, UpdateMode.SLEEP_100, false);
    }

    private static void StaticMainUpdatedTime()
    {
        // Reads the static field directly, so the result is only applied once Instance has cached
        // a cycle.
        DayNightCycle instance = DayNightCycle.instance;
        bUpdatingTimeString = false;
        if (instance)
        {
            instance.OnUpdateTimeOfDayStringCompleted(threadTimeString);
        }
    }

    /// <summary>
    /// Maps the angle onto a 12-hour clock: 0 to 90 is 6 to 12, and 180 to 270 is 6 to 12 pm. In 90
    /// to 180 and 270 to 360 the first sixth runs 12 to 1, then the rest follows Lerp(0, 6,
    /// lerpedTime / 6).
    /// </summary>
    public static string CalculateTimeString(float timeOfDay)
	{
        float currentTime = 0;
        bool bIsAM = true;
		if (timeOfDay >= 0 && timeOfDay <= 90)
		{
			float morningTime = (1.0f - ((90.0f - timeOfDay) / 90.0f));
            // For example 45 degrees gives morningTime 0.5 and 9 o'clock, formatted as "9:00am";
            // exactly 90 gives "12:00pm".
            currentTime = Mathf.Lerp(6, 12, morningTime);
            if (morningTime >= 1.0f)
            {
                bIsAM = false;
            }
        }
		else if (timeOfDay >= 90 && timeOfDay <= 180)
		{
			float middayTime = (1.0f - ((180.0f - timeOfDay) / 90.0f));
            float lerpedTime = Mathf.Lerp(0.0f, 6, middayTime);
            if (lerpedTime < 1.0f)
            {
                // For example 135 degrees gives lerpedTime 3, so this branch is skipped and the
                // hour is Lerp(0, 6, 0.5) = 3, "3:00pm".
                currentTime = Mathf.Lerp(12, 13, lerpedTime / 1.0f);
            }
            else
            {
                currentTime = Mathf.Lerp(0.0f, 6, lerpedTime / 6.0f);
            }

            bIsAM = false;
        }
		else if (timeOfDay >= 180 && timeOfDay <= 270)
		{
			float eveningTime = (1.0f - ((270.0f - timeOfDay) / 90.0f));
            currentTime = Mathf.Lerp(6, 12, eveningTime);

            bIsAM = false;
		}
		else if (timeOfDay >= 270 && timeOfDay <= 360)
		{
			// This segment leaves bIsAM true, so it formats as am.
			float midnightTime = (1.0f - ((360.0f - timeOfDay) / 90.0f));
            float lerpedTime = Mathf.Lerp(0.0f, 6, midnightTime);
            if (lerpedTime < 1.0f)
            {
                currentTime = Mathf.Lerp(12, 13, lerpedTime / 1.0f);
            }
            else
            {
                currentTime = Mathf.Lerp(0.0f, 6, lerpedTime / 6.0f);
            }
        }

        // The fractional hour times 59 gives minutes; for example 9.5 gives 9 hours and 29.5
        // minutes, which the 00 format rounds.
        int hours = (int) Mathf.Floor(currentTime);
        float minutes = ((currentTime - hours) % 60) * 59;

        return string.Format("{0:G2}:{1:00}" + (bIsAM ? "am" : "pm"), hours, minutes);
    }

    /// <summary>
    /// Rebuilds the tick counter from startTimeOfDay so the clock continues from there; for example
    /// 180 degrees becomes 120 ticks, which maps back to 180.
    /// </summary>
    public void ApplyStartTimeOfDay()
	{
        ////////////////////////////////////////
        // Set start time of day
        ////////////////////////////////////////
        timeTickTok = (startTimeOfDay / 90) * 60;
        float newTimeOfDay = (timeTickTok / 60.0f) * 90.0f;
        UpdateTimeOfDay(newTimeOfDay);
    }

	/// <summary>
	/// Runs on every peer, including the server, because the RPC targets all receivers.
	/// </summary>
	private void ClientOnNextDay(HawkNetReader reader, HawkRPCInfo info)
    {
		int dayNum = (int) reader.ReadUInt32();
		onNextDay?.Invoke(dayNum);
	}

	/// <summary>
	/// UpdateTimeOfDay and OnCameraPreCull set the enabled flags again on their next run, so this
	/// holds only until then.
	/// </summary>
	public void SetLightsEnabled(bool bEnabled)
	{
		if (sunLight)
		{
			sunLight.enabled = bEnabled;
		}

        if (moonLight)
        {
            moonLight.enabled = bEnabled;
        }
    }

	public Color GetCurrentSkyBoxTint()
	{
		return currentSkyboxTint;
	}

	/// <summary>
	/// SetTimeOfDay already calls ApplyStartTimeOfDay, so the second call repeats the same update.
	/// </summary>
	public void SetMorning()
	{
        SetTimeOfDay(0);
        ApplyStartTimeOfDay();
    }

	public void SetMidday()
	{
        SetTimeOfDay(90);
        ApplyStartTimeOfDay();
    }

	public void SetEvening()
	{
        SetTimeOfDay(180);
        ApplyStartTimeOfDay();
    }

	public void SetMidnight()
	{
        SetTimeOfDay(270);
        ApplyStartTimeOfDay();
    }

	/// <summary>
	/// From before 270, jumping to 270 or later, or going backwards, counts a new day; for example
	/// going from 200 to 30 counts one. On clients ServerTriggerNextDay does nothing.
	/// </summary>
	public void SetTimeOfDay(float newTime)
	{
        if (timeOfDay < 270)
        {
            if (newTime >= 270 || newTime < timeOfDay)
            {
                ServerTriggerNextDay();
                // Counted here, so Update does not count it again on finding the time past 270.
                bNextDaySent = true;
            }
        }

		startTimeOfDay = newTime;
        ApplyStartTimeOfDay();
	}

    ////////////////////////////////////////////////////////////////////////
    // API: Per Player Settings Related
    ////////////////////////////////////////////////////////////////////////
    public void SetUseOverrideFogColor(PlayerController playerController, bool bUseOverrideFogColor)
    {
        // Read per camera in OnCameraPreCull; index by local player id.
        bPlayerOverrideFogColor[playerController.GetLocalPlayerid()] = bUseOverrideFogColor;
    }

    public void SetOverrideFogColor(PlayerController playerController, Color overrideFogColor)
    {
        playerOverrideFogColor[playerController.GetLocalPlayerid()] = overrideFogColor;
    }

    /// <summary>
    /// Show the light and shadow
    /// </summary>
    /// <param name="playerController">The for local player Id for this controller</param>
    public void Show(PlayerController playerController)
    {
        // Lights fade back in over frames rather than snapping, at the 2 * deltaTime rate in
        // OnCameraPreCull.
        int localPlayerId = playerController.GetLocalPlayerid();
        bPlayersShowLight[localPlayerId] = true;
    }

    /// <summary>
    /// Hide the light and shadow
    /// </summary>
    /// <param name="playerController">The for local player Id for this controller</param>
    public void Hide(PlayerController playerController)
    {
        int localPlayerId = playerController.GetLocalPlayerid();
        bPlayersShowLight[localPlayerId] = false;
    }

    /// <summary>
    /// Overrides the global scene light with this light
    /// </summary>
    /// <param name="playerController">The for local player Id for this controller</param>
    /// <param name="light">The override light</param>
    public void SetOverrideLight(PlayerController playerController, Light light)
    {
        // Passing null removes the override; while set, the global sun and moon fade out for this
        // player.
        int localPlayerId = playerController.GetLocalPlayerid();
        playersOverrideLight[localPlayerId] = light;
    }

    /// <summary>
    /// Checks if a and b is less than or greater than the current time of day
    /// Takes into account that the order could change, and take into account
    /// the player is trying to interpret 'a' to be more bigger than 'b'
    /// </summary>
    public bool IsBetweenTwoTime(float a, float b)
    {
        // When a is greater than b the range wraps through 0; for example a 300 and b 60 accept
        // 350 and 30 but not 180. Both ends are inclusive.
        if (a > b)
        {
            return timeOfDay <= b || timeOfDay >= a;
        }

        return timeOfDay <= b && timeOfDay >= a;
    }

    /// <summary>
    /// Blends the scene's gradient fog colors with this fog color
    /// </summary>
    public void SetUseFogBlendColor(bool bUseFogBlendColor)
    {
        this.bUseFogBlendColor = bUseFogBlendColor;
    }
    /// <summary>
    /// Sets the fog blend color
    /// </summary>
    public void SetFogBlendColor(Color fogBlendColor)
    {
        this.fogBlendColor = fogBlendColor;
    }

    /// <summary>
    /// The segment checks share boundaries, so 90, 180 and 270 satisfy two of them.
    /// </summary>
    public bool IsMorning()
    {
        return timeOfDay >= 0 && timeOfDay <= 90;
    }

    public bool IsMidday()
    {
        return timeOfDay >= 90 && timeOfDay <= 180;
    }

    public bool IsEvening()
    {
        return timeOfDay >= 180 && timeOfDay <= 270;
    }

    public bool IsMidnight()
    {
        return timeOfDay >= 270 && timeOfDay <= 360;
    }

    public int GetDayNum()
    {
        return dayNum;
    }

    public float GetTimeOfDay()
	{
		return timeOfDay;
	}

	/// <summary>
	/// Returns the cached flag set in UpdateTimeOfDay, without recomputing from the angle.
	/// </summary>
	public bool IsDayFast()
    {
        return bisDayTime;
    }

	/// <summary>
	/// Used by clients to mirror the server's counter; it does not fire onNextDay.
	/// </summary>
	public void SetDayNum(int dayNum)
	{
		this.dayNum = dayNum;
	}

	/// <summary>
	/// In tick units, where 60 ticks equal 90 degrees.
	/// </summary>
	public float GetTickTimestamp()
	{
		return timeTickTok;
	}

    public float GetSpeed()
	{
        return speed;
    }

	/// <summary>
	/// May lag behind the angle while the worker-thread calculation is pending.
	/// </summary>
	public string GetTimeString()
	{
		return timeString;
	}
}
