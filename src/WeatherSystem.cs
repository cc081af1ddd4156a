/*
 * Runs a weather cycle that only the server, or a game with no network object, advances. When the
 * timer runs out it picks a weighted random entry from weatherDatas, stamps the network timestep
 * and sends the previous and current indices to clients by RPC. Every instance then computes each
 * frame how far the transition has got from the time elapsed since that stamp. From this it blends
 * the fog target, the rain value, the FMOD parameters and the events from the previous entry
 * toward the current one. Storm weather lets the server pick lightning positions, play them and
 * send them on, while a camera pre-cull callback applies fog and far-plane values per local
 * player, including optional per-player overrides.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using Object = UnityEngine.Object;

[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.DestroyDuplicates, true)]
[RequireComponent(typeof(StaticObject))]
public class WeatherSystem : UnitySingleton<WeatherSystem>
{
	/// <summary>
	/// Raining type used wherever no WeatherTrigger decides it: the indoor check for lightning, and
	/// icon lookup for wet weather.
	/// </summary>
	[SerializeField]
	[Header("Settings")]
	private WeatherRainingType defaultRainingType = WeatherRainingType.Rain;
	/// <summary>
	/// Each weather entry lasts a random number of seconds between these two bounds before Update
	/// picks the next one.
	/// </summary>
	[SerializeField]
	private float minWeatherTime = 240f;
	[SerializeField]
	private float maxWeatherTime = 600f;

	/// <summary>
	/// Names of global FMOD parameters, set through RuntimeManager.StudioSystem.
	/// </summary>
	[SerializeField]
	[Header("FMOD")]
	[ParamRef]
	private string isRainingParameter = "IsRaining";
	[SerializeField]
	[ParamRef]
	private string isStormParameter = "IsStorm";
	[SerializeField]
	[ParamRef]
	private string weatherIntensityParameter = "WeatherIntensity";

	public RainingStateChanged onRainingStateChanged;
	public RainingStateValueChanged onRainingValueChanged;
	public WeatherChanged onWeatherChanged;
	public ThunderLighting onLightingStrike;
	public MoveToWeather onMovedToWeather;
	/// <summary>
	/// Maximum horizontal offset, in units, of a lightning strike from the chosen player when it is
	/// not aimed straight at them.
	/// </summary>
	private const float LightingDistance = 50f;
	/// <summary>
	/// The far clip plane is the current fog distance plus this offset plus a height term, capped
	/// at CameraMaxFarPlane.
	/// </summary>
	private const float CameraFarPlaneFogOffset = 300f;
	private const float CameraMaxFarPlane = 10000f;
	/// <summary>
	/// Rate multiplier for the per-player fog Lerp; at 2, each frame closes 2 * deltaTime of the
	/// remaining gap.
	/// </summary>
	private const float FogBlendDefaultValue = 2f;
	/// <summary>
	/// RPC ids returned by RegisterRPCs and passed to SendRPC.
	/// </summary>
	private byte RPC_CLIENT_SET_WEATHER;
	private byte RPC_CLIENT_ON_LIGHTING;
	[SerializeField]
	private WeatherData[] weatherDatas;
	/// <summary>
	/// UpdateWeatherLerp does nothing unless both previous and current are set.
	/// </summary>
	private WeatherData currentWeatherData;
	private WeatherData previousWeatherData;
	/// <summary>
	/// Network timestep at which the current weather began, treated as milliseconds (Update divides
	/// by 1000). Clients overwrite it from the RPC, and it is moved back in time to skip a
	/// transition.
	/// </summary>
	private ulong changedTime;
	/// <summary>
	/// Duration in seconds of the current weather, compared against seconds elapsed since
	/// changedTime.
	/// </summary>
	private float weatherExpire;
	private HawkNetworkObject networkObject;
	/// <summary>
	/// Last rain state announced to FMOD and listeners; this lags currentData.rainState until the
	/// transition finishes, unless the new state is None.
	/// </summary>
	private WeatherIntensity rainState;
	private float rainValue;
	private bool bIsStorm;
	private float lastSkyLightingTime;
	private float lastStrikeLightingTime;
	private float timeTillNextSkyLighting;
	private float timeTillNextStrikeLighting;
	private bool bHasMovedToWeather;
	/// <summary>
	/// Per-local-player fog state indexed by local player id, sized from the Rewired player count
	/// in Awake.
	/// </summary>
	private bool[] bPlayerOverrideFogDistance;
	private float[] playerOverrideFogDistance;
	private float[] playerOverrideFogBlend;
	private float[] currentPlayerOverrideFogDistance;
	/// <summary>
	/// Weather-driven fog end distance, smoothstepped from the previous entry's value to the
	/// current one's.
	/// </summary>
	private float fogDistanceTarget;
	/// <summary>
	/// Set only on the server in NetworkStart; SetWeatherByIndex writes each chosen index into it
	/// so the weather is saved with the world.
	/// </summary>
	private SaveWorldDataScene saveWorldScene;
	public delegate void MoveToWeather(WeatherSystem weatherSystem);
	public delegate void RainingStateChanged(WeatherIntensity rainState);
	public delegate void RainingStateValueChanged(float rainValue);
	public delegate void WeatherChanged(WeatherSystem weatherSystem, WeatherData weatherData);
	public delegate void ThunderLighting(ThunderLightingType lightingType, Vector3 position);

    /// <summary>
    /// Sets up the per-player fog arrays, hooks the network callbacks and publishes the storm
    /// parameter. It then puts both weather slots on the first entry so Update has something to
    /// blend before any network start.
    /// </summary>
    protected override void Awake()
    {
		base.Awake();

		bPlayerOverrideFogDistance = new bool[Rewired.ReInput.players.playerCount];
		playerOverrideFogDistance = new float[Rewired.ReInput.players.playerCount];
		playerOverrideFogBlend = new float[Rewired.ReInput.players.playerCount];
		currentPlayerOverrideFogDistance = new float[Rewired.ReInput.players.playerCount];

		for (int i = 0; i < playerOverrideFogBlend.Length; i++)
		{
			playerOverrideFogBlend[i] = FogBlendDefaultValue;
		}

		var networkBehaviour = GetComponent<HawkNetworkBehaviour>();

		if (networkBehaviour)
		{
			networkBehaviour.networkStart.AddCallback(NetworkStart);
			networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
		}

		// Ensure we publish the correct FMOD param value if we are not raining
		RuntimeManager.StudioSystem.setParameterByName(isStormParameter, Convert.ToSingle(bIsStorm));
		
		// No network object exists yet, so this only resets the timer and slots locally.
		ResetWeather(false);
	}
	

	/// <summary>
	/// Registers the fog callback only if the camera manager already exists when this component is
	/// enabled.
	/// </summary>
	private void OnEnable()
	{
		if (UnitySingleton<GameplayCameraManager>.Instance)
		{
			UnitySingleton<GameplayCameraManager>.Instance.onCameraPreCull.AddCallback(OnCameraPreCull);
		}
	}

	private void OnDisable()
	{
		if (UnitySingleton<GameplayCameraManager>.Instance)
		{
			UnitySingleton<GameplayCameraManager>.Instance.onCameraPreCull.RemoveCallback(OnCameraPreCull);
		}
	}

	/// <summary>
	/// The server restores the saved weather index with the transition already complete. Clients
	/// take no action here and wait for ClientSetWeather. An out-of-range saved index falls through
	/// SetWeatherByIndex to a replicated reset.
	/// </summary>
	private void NetworkStart(HawkNetworkObject networkObject)
	{
		this.networkObject = networkObject;
		
		if (networkObject.IsServer())
		{
			SaveSlotInfoData activeSlotData = SaveGameManager.Instance.GetActiveSlotData();

			if (activeSlotData != null && activeSlotData.worldData != null)
			{
				LoadScene activeLoadScene = UnitySingleton<GameInstance>.Instance.GetActiveLoadScene();

				if (activeSlotData.worldData.GetOrAddWorldData(activeLoadScene, out saveWorldScene))
				{
					SetWeatherByIndex(saveWorldScene.weatherIndex, true);
				}
				else
				{
					ResetWeather(false);
				}
			}
		}
	}

	/// <summary>
	/// Restarts the timer and puts both slots on the first entry. Because previous and current are
	/// then the same, the blend stays put. Only on the server with bReplicate does it also call
	/// SetWeatherByIndex(0), which sends the RPC.
	/// </summary>
	public void ResetWeather(bool bReplicate = true)
	{
		changedTime = HawkNetworkManager.DefaultInstance.GetTimestep();
		weatherExpire = UnityEngine.Random.Range(minWeatherTime, maxWeatherTime);
		
		if (weatherDatas.Length != 0)
		{
			currentWeatherData = previousWeatherData = weatherDatas[0];
		}

		if (networkObject != null && bReplicate && networkObject.IsServer())
		{
			SetWeatherByIndex(0, false);
		}
	}

	/// <summary>
	/// The returned ids are the ones UpdateThunderAndLighting and SetWeatherByIndex later pass to
	/// SendRPC.
	/// </summary>
	private void RegisterRPCs(HawkNetworkObject networkObject)
    {
		RPC_CLIENT_SET_WEATHER = networkObject.RegisterRPC(ClientSetWeather);
		RPC_CLIENT_ON_LIGHTING = networkObject.RegisterRPC(ClientOnLighting);
    }

	/// <summary>
	/// Runs once per gameplay camera before culling, using local player 0 when the camera has no
	/// controller. Example: current fog 1000, target 500, deltaTime 0.016 and blend 2 give
	/// Lerp(1000, 500, 0.032) = 984. A camera at y = 50 then gets a far plane of 984 + 300 + 500 =
	/// 1784.
	/// </summary>
	private void OnCameraPreCull(GameplayCamera gameplayCamera)
	{
		int localPlayerId = 0;

		if (gameplayCamera.GetPlayerController() != null)
		{
			localPlayerId = gameplayCamera.GetPlayerController().GetLocalPlayerid();
		}

		float targetFogDistance = fogDistanceTarget;
		float blendSpeed= playerOverrideFogBlend[localPlayerId];

		if (bPlayerOverrideFogDistance[localPlayerId])
		{
			targetFogDistance = playerOverrideFogDistance[localPlayerId];
		}

		float currentFogDistance = currentPlayerOverrideFogDistance[localPlayerId];
		currentFogDistance = Mathf.Lerp(currentFogDistance, targetFogDistance, Time.deltaTime * blendSpeed);

		// Always set the fog distance and camera far plane because a cutscene camera can set it back
		RenderSettings.fogEndDistance = currentFogDistance;
		currentPlayerOverrideFogDistance[localPlayerId] = currentFogDistance;

		Camera camera = gameplayCamera.GetCamera();
		// Higher cameras see farther, so the far plane grows by ten units per unit of height;
		// heights below zero add nothing.
		float yOffset = camera.transform.position.y * 10f;

		if (yOffset < 0f)
		{
			yOffset = 0f;
		}

		float farClipPlane = currentFogDistance + CameraFarPlaneFogOffset + yOffset;
		farClipPlane = Mathf.Min(farClipPlane, CameraMaxFarPlane);
		camera.farClipPlane = farClipPlane;
	}

	/// <summary>
	/// Example: a timestep of 125000 against a changedTime of 5000 gives 120 seconds into the
	/// current weather.
	/// </summary>
	private void Update()
	{
		// The subtraction is signed, so a local timestep still before the received changedTime
		// gives a negative time instead of wrapping.
		float timeInSeconds = (float)((long)HawkNetworkManager.DefaultInstance.GetTimestep() - (long)changedTime) / 1000.0f;
		UpdateWeatherLerp(previousWeatherData, currentWeatherData, timeInSeconds);

		// Only the authority rolls new weather; clients follow the RPCs.
		if (networkObject == null || networkObject.IsServer())
		{
			if (timeInSeconds >= weatherExpire || currentWeatherData == null)
			{
				NextRndWeatherType();
			}
		}
    }

	/// <summary>
	/// Alpha is elapsed seconds over the current entry's transitionTime and is not clamped here.
	/// The Mathf.SmoothStep and Mathf.Lerp calls clamp it to 0..1, and checks against 1 mark the
	/// end of the transition. Example: transitionTime 30 and 15 s elapsed give alpha 0.5.
	/// </summary>
	private void UpdateWeatherLerp(WeatherData previous, WeatherData current, float timeInSeconds)
	{
		if (previous == null || current == null)
		{
			return;
		}

		WeatherDataScriptableObject currentData = current.data;
		WeatherDataScriptableObject previousData = previous.data;

		float weatherTransitionAlpha = timeInSeconds / currentData.transitionTime;
		bool bHadMovedToWeather = this.bHasMovedToWeather;
		// Tracked from frame to frame so onMovedToWeather fires once, on the frame alpha first
		// reaches 1.
		this.bHasMovedToWeather = (weatherTransitionAlpha >= 1.0f);

		if (bHadMovedToWeather != this.bHasMovedToWeather && this.bHasMovedToWeather)
		{
			onMovedToWeather?.Invoke(this);
		}

		if (bIsStorm != currentData.bIsStorm)
		{
			bIsStorm = currentData.bIsStorm;

			// Update FMOD for storm changes maintaining current intensity
			RuntimeManager.StudioSystem.setParameterByName(isStormParameter, Convert.ToSingle(currentData.bIsStorm));
		}

		fogDistanceTarget = Mathf.SmoothStep(previousData.fogEndDistance, currentData.fogEndDistance, weatherTransitionAlpha);

		// Rain state changed
		bool bRainStateChanged = (currentData.rainState != rainState);

		// Update fog blend color
		if (DayNightCycle.Instance)
		{
			DayNightCycle.Instance.SetUseFogBlendColor(currentData.bUseBlendFogColor);
			DayNightCycle.Instance.SetFogBlendColor(currentData.blendFogColor);
		}
		// A change to None applies at once; any other change waits until the transition is
		// complete.
		if (bRainStateChanged && (weatherTransitionAlpha >= 1f || currentData.rainState == WeatherIntensity.None))
		{
			rainState = currentData.rainState;
			OnRainingStateChanged(rainState);
		}

		// Handles thunder and lightning
		if (networkObject != null && networkObject.IsServer() && currentData.bIsStorm && weatherTransitionAlpha >= 1f)
		{
			UpdateThunderAndLighting();
		}

		// Update rain state
		if (rainState != WeatherIntensity.None)
		{
			// The rain value ramps toward 1 while rainState holds rain, and toward 0 once it is
			// None; it is pushed to listeners every frame.
			rainValue = Mathf.Lerp(0f, 1f, weatherTransitionAlpha);
		}
		else
		{
			rainValue = Mathf.Lerp(1f, 0f, weatherTransitionAlpha);
		}
		OnRainingValueChanged(rainValue);
	}

	/// <summary>
	/// Only strike lightning is timed here, using Time.time. The next interval is drawn before a
	/// position is tried, so a failed position search still waits a full interval. Example:
	/// frequencies 5 and 15 give a strike every 5 to 15 seconds.
	/// </summary>
	private void UpdateThunderAndLighting()
	{
		float timeSinceStartup = Time.time;
		ThunderData thunderData = currentWeatherData.data.thunderData;

		// Striking lighting
		if (timeSinceStartup - lastStrikeLightingTime >= timeTillNextStrikeLighting)
		{
			lastStrikeLightingTime = timeSinceStartup;
			timeTillNextStrikeLighting = UnityEngine.Random.Range(thunderData.minLightingStrikeFrequency, thunderData.maxLightingStrikeFrequency);

			if (GetRandomPositionAroundPlayers(out Vector3 position, ThunderLightingType.Strike))
			{
				if (networkObject != null)
				{
					// The server sends the strike to clients in range and also plays it locally.
					networkObject.SendRPC(RPC_CLIENT_ON_LIGHTING, RPCRecievers.InRange, (byte)ThunderLightingType.Strike, position);
				}

				OnLighting(ThunderLightingType.Strike, position);
			}
		}
	}

	/// <summary>
	/// Picks a random player's feet position. A roll above 1 - chanceToGetHit keeps that exact
	/// spot; otherwise the spot is moved up to LightingDistance horizontally. With chanceToGetHit
	/// 0.2, rolls above 0.8 aim at the player. The point is then lifted to y = 450 and cast
	/// downward. Returns false when there are no players, when the Weather layer resolves to a
	/// non-rain type, or when nothing is hit.
	/// </summary>
	private bool GetRandomPositionAroundPlayers(out Vector3 position, ThunderLightingType lightingType)
	{
		List<PlayerCharacter> players = UnitySingleton<GameInstance>.Instance.GetPlayerCharacters();
		position = Vector3.zero;

		// Apply a new position
		if (players.Count > 0)
		{
			int randomPlayerIndex = UnityEngine.Random.Range(0, players.Count);
			position = players[randomPlayerIndex].GetCenterFeetPosition();
		}
		else
		{
			return false;
		}

		ThunderData thunderData = currentWeatherData.data.thunderData;

		// try to hit players
		if (!(lightingType == ThunderLightingType.Strike && UnityEngine.Random.value > 1.0f - thunderData.chanceToGetHit))
		{
			// apply a random position within a max distance
			var randomVector = UnityEngine.Random.insideUnitCircle * LightingDistance;
			position += new Vector3(randomVector.x, 0f, randomVector.y);
		}

		position.y = 450.0f;
		
		// Don't play lightning indoors
		WeatherRainingType weatherRainingType = GetDefaultRainingType();

		// The first cast includes triggers on the Weather layer only, so a WeatherTrigger volume
		// can override the raining type.
		if (Physics.Raycast(position, Vector3.down, out RaycastHit hit, Mathf.Infinity, LayerMask.GetMask("Weather"), QueryTriggerInteraction.Collide))
		{
			WeatherTrigger weatherTrigger = hit.collider.GetComponentElseParent<WeatherTrigger>();
			if (weatherTrigger)
			{
				weatherRainingType = weatherTrigger.GetWeatherRainingType();
			}
		}

		if (weatherRainingType == WeatherRainingType.Rain)
		{
			// The second cast ignores triggers and hits all layers to find the ground point where
			// the strike lands.
			if (Physics.Raycast(position, Vector3.down, out hit, Mathf.Infinity, int.MaxValue, QueryTriggerInteraction.Ignore))
			{
				position = hit.point;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Intensity is the current entry's rain state cast to float, and IsRaining is 0 or 1.
	/// </summary>
	private void OnRainingStateChanged(WeatherIntensity rainState)
	{
		RuntimeManager.StudioSystem.setParameterByName(weatherIntensityParameter, Convert.ToSingle(currentWeatherData.data.rainState));
		RuntimeManager.StudioSystem.setParameterByName(isRainingParameter, Convert.ToInt32(rainState != WeatherIntensity.None));

		onRainingStateChanged?.Invoke(rainState);
	}

	private void OnRainingValueChanged(float rainValue)
	{
		onRainingValueChanged?.Invoke(rainValue);
	}

	/// <summary>
	/// Weighted random pick: each weight is divided by the total and summed until the running value
	/// reaches the roll. Example: weights 1 and 3 give cumulative 0.25 and 1.0, so a roll of 0.6
	/// picks index 1. If rounding leaves every cumulative value below the roll, index 0 is used.
	/// </summary>
	public void NextRndWeatherType()
	{
		previousWeatherData = currentWeatherData;

		// Find a weather pattern
		float totalWeight = 0.0f;

		// Sum up all weight from weather datas
		foreach (WeatherData weatherData in weatherDatas)
		{
			totalWeight += weatherData.pickWeight;
		}

		float currentWeight = 0.0f;

		// Get a value between 0.0f and 1.0f
		float rnd = UnityEngine.Random.value;
		int weatherIndex = 0;

		for (int i = 0; i < weatherDatas.Length; i++)
		{
			WeatherData weatherData = weatherDatas[i];

			if (weatherData == null)
			{
				continue;
			}

			float pickWeight = weatherData.pickWeight;
			currentWeight += pickWeight / totalWeight;

			// Return the current weather type if the total weight is above our random value
			if (currentWeight >= rnd)
			{
				weatherIndex = i;
				break;
			}
		}

		SetWeatherByIndex(weatherIndex, false);
	}
	
	/// <summary>
	/// Shared by the server and by clients receiving the RPC. Strikes spawn one random ground
	/// particle from the current thunder data; every lighting type fires onLightingStrike.
	/// </summary>
	private void OnLighting(ThunderLightingType lightingType, Vector3 position)
	{
		if (currentWeatherData == null)
		{
			return;
		}

		if (lightingType == ThunderLightingType.Strike)
		{
			ThunderData thunderData = currentWeatherData.data.thunderData;

			if (thunderData.groundLightingParticles != null && thunderData.groundLightingParticles.Length > 0)
			{
				int lightingParticleIndex = UnityEngine.Random.Range(0, thunderData.groundLightingParticles.Length);
				UnitySingleton<ParticleManager>.Instance.PopPlayPush(thunderData.groundLightingParticles[lightingParticleIndex], position, Quaternion.identity, 1f, SoundRoom.None);
			}
		}

		onLightingStrike?.Invoke(lightingType, position);
	}

	/// <summary>
	/// The server skips this because it already played the strike in UpdateThunderAndLighting. The
	/// read order (byte type, then Vector3) matches the SendRPC arguments.
	/// </summary>
	private void ClientOnLighting(HawkNetReader reader, HawkRPCInfo info)
	{
		if (networkObject.IsServer())
		{
			return;
		}

		ThunderLightingType lightingType = (ThunderLightingType)reader.ReadByte();
		Vector3 position = reader.ReadVector3();
		OnLighting(lightingType, position);
	}

	/// <summary>
	/// Reads the timestep, then the previous and current indices, in the order SetWeatherByIndex
	/// sends them. An index outside the array, such as -1 from FindIndex, leaves that slot
	/// unchanged.
	/// </summary>
	private void ClientSetWeather(HawkNetReader reader, HawkRPCInfo info)
	{
		changedTime = reader.ReadUInt64();

		int previousWeatherDataIndex = reader.ReadInt32();
		int currentWeatherDataIndex = reader.ReadInt32();

		if (previousWeatherDataIndex >= 0 && previousWeatherDataIndex < weatherDatas.Length)
		{
			previousWeatherData = weatherDatas[previousWeatherDataIndex];
		}
		if (currentWeatherDataIndex >= 0 && currentWeatherDataIndex < weatherDatas.Length)
		{
			currentWeatherData = weatherDatas[currentWeatherDataIndex];
		}

		if (currentWeatherData != null)
		{
			onWeatherChanged?.Invoke(this, currentWeatherData);
		}
	}

	/// <summary>
	/// Only the authority may change weather. A negative index is ignored, and an index past the
	/// end resets to entry 0, or throws when there are no entries at all. An entry without data is
	/// rejected after previous has already been set to current, so the blend holds on current.
	/// </summary>
	public void SetWeatherByIndex(int weatherIndex, bool bFullyTransistioned = false)
	{
		if (networkObject != null && !networkObject.IsServer())
		{
			return;
		}

		if (weatherIndex < 0)
		{
			return;
		}

		if (weatherIndex >= weatherDatas.Length)
		{
			if (weatherDatas.Length == 0)
			{
				throw new System.Exception("There is no weather data");
			}

			ResetWeather();

			return;
		}

		if (saveWorldScene != null)
		{
			saveWorldScene.weatherIndex = weatherIndex;
		}

		previousWeatherData = currentWeatherData;
		WeatherData weatherData = weatherDatas[weatherIndex];

		if (weatherData.data == null)
		{
			Debug.LogError("There is no weather data assigned to this weather index: " + weatherIndex);
			return;
		}

		currentWeatherData = weatherData;
		weatherExpire = UnityEngine.Random.Range(minWeatherTime, maxWeatherTime);
		changedTime = HawkNetworkManager.DefaultInstance.GetTimestep();
		
		// Manipulate the time in ms so that the client fully transitions into the weather
		if (bFullyTransistioned)
		{
			// Moves the start back by the full transition, e.g. 20 s gives 20000 ms, so alpha is
			// already 1 on the first frame for server and clients.
			changedTime -= (ulong)(currentWeatherData.data.transitionTime * 1000f);
		}

		// Lightning timers restart from now with intervals drawn from the new entry's thunder
		// data.
		lastSkyLightingTime = Time.time;
		lastStrikeLightingTime = Time.time;

		// Setup initial sky & strike lighting
		timeTillNextSkyLighting = UnityEngine.Random.Range(currentWeatherData.data.thunderData.minLightingSkyFrequency, currentWeatherData.data.thunderData.maxLightingSkyFrequency);
		timeTillNextStrikeLighting = UnityEngine.Random.Range(currentWeatherData.data.thunderData.minLightingStrikeFrequency, currentWeatherData.data.thunderData.maxLightingStrikeFrequency);
		
		if (networkObject != null && networkObject.IsServer())
		{
			// Indices are found by reference; a null previous slot yields -1, which clients
			// ignore.
			int previousWeatherDataIndex = Array.FindIndex(weatherDatas, x => x == previousWeatherData);
			int currentWeatherDataIndex = Array.FindIndex(weatherDatas, x => x == currentWeatherData);

			networkObject.SendRPC(RPC_CLIENT_SET_WEATHER, true, RPCRecievers.Everyone, changedTime, previousWeatherDataIndex, currentWeatherDataIndex);
		}
	}

	/// <summary>
	/// Looks the entry up by reference; an entry that is not in weatherDatas is ignored.
	/// </summary>
	public void SetWeather(WeatherData weather)
	{
		int weatherIndex = Array.FindIndex(weatherDatas, x => x == weather);

		if (weatherIndex == -1)
		{
			return;
		}

		SetWeatherByIndex(weatherIndex, false);
	}

	/// <summary>
	/// Turning the override on or off also resets that player's blend rate to the default.
	/// OnCameraPreCull then eases toward either the override distance or the weather target.
	/// </summary>
	public void SetUseOverrideFogDistance(PlayerController playerController, bool bUseOverrideFog)
	{
		bPlayerOverrideFogDistance[playerController.GetLocalPlayerid()] = bUseOverrideFog;
		playerOverrideFogBlend[playerController.GetLocalPlayerid()] = FogBlendDefaultValue;
	}

	/// <summary>
	/// The blend value is the Lerp rate multiplier, so higher values reach the override faster.
	/// </summary>
	public void SetOverrideFogDistance(PlayerController playerController, float overrideFogDistance, float overrideFogBlend = FogBlendDefaultValue)
	{
		playerOverrideFogDistance[playerController.GetLocalPlayerid()] = overrideFogDistance;
		playerOverrideFogBlend[playerController.GetLocalPlayerid()] = overrideFogBlend;
	}

	public WeatherData[] GetAllWeatherData()
	{
		return weatherDatas;
	}

	public WeatherData GetCurrentWeatherData()
	{
		return currentWeatherData;
	}

	public Sprite GetCurrentWeatherIcon()
	{
		return GetCurrentWeatherIcon(null);
	}

	/// <summary>
	/// A null raining type becomes None for dry weather and the default type for wet weather. The
	/// first icon whose rainType matches is returned, or null if none matches.
	/// </summary>
	public Sprite GetCurrentWeatherIcon(WeatherRainingType? rainingType)
	{
		Sprite weatherIcon = null;

		if (currentWeatherData != null && currentWeatherData.data.weatherIcons != null)
		{
			if (rainingType == null)
			{
				rainingType = WeatherRainingType.None;

				if (currentWeatherData.data.rainState != WeatherIntensity.None)
				{
					rainingType = GetDefaultRainingType();
				}
			}

			for (int i = 0; i < currentWeatherData.data.weatherIcons.Length; i++)
			{
				WeatherDataIcon dataIcon = currentWeatherData.data.weatherIcons[i];
				
				if (dataIcon.rainType == rainingType)
				{
					return dataIcon.weatherIcon;
				}
			}
		}

		return weatherIcon;
	}

	public WeatherRainingType GetDefaultRainingType()
	{
		return defaultRainingType;
	}

	public bool IsRaining()
	{
		if (currentWeatherData == null)
		{
			return false;
		}

		return currentWeatherData.data.rainState != WeatherIntensity.None;
	}

	public WeatherIntensity GetRainState()
	{
		if (currentWeatherData == null)
		{
			return WeatherIntensity.None;
		}

		return currentWeatherData.data.rainState;
	}

	public bool IsFoggy()
	{
		if (currentWeatherData == null)
		{
			return false;
		}

		// Weather counts as foggy when its fog end distance is 500 or less.
		return currentWeatherData.data.fogEndDistance <= 500f;
	}

	public bool IsStorm()
	{
		if (currentWeatherData == null)
		{
			return false;
		}

		return currentWeatherData.data.bIsStorm;
	}

	/// <summary>
	/// True once the latest UpdateWeatherLerp saw the transition reach alpha 1.
	/// </summary>
	public bool HasMovedToWeather()
	{
		return bHasMovedToWeather;
	}
}
