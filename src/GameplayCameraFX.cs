/*
 * Drives the camera's rain and snow effects. Once a second it works out the weather type at the
 * camera. It also does this at once whenever the raining state, the indoor/outdoor state or the
 * tunnel state changes. It then takes a particle system and a sound from the matching
 * GameplayCameraRainData and turns them on or off. The effect transform is kept unrotated, 20
 * units above the highest World or Building surface within 150 units above the camera, and that
 * height is re-measured every 0.1 s. Water trigger colliders reported by the WaterManager are fed
 * into both data sets.
 */
using UnityEngine;
using GPUInstancer;
using FMODUnity;
using System.Collections.Generic;

public class GameplayCameraFX : MonoBehaviour
{
	public delegate void WeatherTriggerChanged(WeatherTrigger weatherTrigger);
	/// <summary>
	/// Raised at the end of UpdateWeatherFX only when the trigger found at the camera differs from
	/// the one found on the previous update, including a change to or from null.
	/// </summary>
	public WeatherTriggerChanged onWeatherTriggerChanged;

	private const float WeatherInterval = 1.0f;
	private const float WeatherCameraRadius = 0.5f;
	private const float DefaultFXHeight = 20.0f;
	private const float FXHeightMaxDistanceOffset = 150.0f;
	private const float FXOriginUpdateInterval = 0.1f;

	[Header("Particles")]
	[SerializeField]
	private Transform fxTransform;
	[SerializeField]
	private GameplayCameraRainData rainData;
	[SerializeField]
	private GameplayCameraRainData snowData;

	private WeatherSystem weatherSystem;
	private GameplayCamera gameplayCamera;
	private GameplayCameraIndoorOutdoor gameplayCameraIndoorOutdoor;
	private GameplayCameraTunnel gameplayCameraTunnel;

	private FMOD.Studio.EventInstance rainEventInstance;

	private WeatherIntensity rainState = WeatherIntensity.None;
	private WeatherRainingType currentRainingType = WeatherRainingType.None;
	private ParticleSystem currentFX;

	private float weatherTime = 0.0f;
	private LayerMask weatherLayer;
	private LayerMask fxLayer;
	private Vector3 fxOffset;
	private float fxTimeOrigin = 0.0f;
	private ParticleSystemCollisionQuality rainCollisionQuality;

	/// <summary>
	/// OverlapSphereNonAlloc fills at most these 10 slots, so any further overlapping weather
	/// colliders are not examined.
	/// </summary>
	private Collider[] overlapping = new Collider[10]; // Should be enough
	private WeatherTrigger weatherTrigger = null;
	/// <summary>
	/// Holds both the rain and the snow data, filled in Awake, so each water trigger collider is
	/// added to or removed from the particle systems of both.
	/// </summary>
	private List<GameplayCameraRainData> supportTriggers = new List<GameplayCameraRainData>();

	private void Awake()
	{
		weatherSystem = UnitySingleton<WeatherSystem>.Instance;
		gameplayCameraIndoorOutdoor = GetComponent<GameplayCameraIndoorOutdoor>();
		weatherLayer = LayerMask.GetMask("Weather");
		fxLayer = LayerMask.GetMask("World", "Building");
		gameplayCamera = GetComponent<GameplayCamera>();
		gameplayCameraTunnel = GetComponent<GameplayCameraTunnel>();

		supportTriggers.Add(rainData);
		supportTriggers.Add(snowData);

		if (gameplayCameraTunnel) gameplayCameraTunnel.onIsInTunnelChanged += OnIsInTunnelChanged;

		// Starting offset taken from the scene layout; the first ground raycast in
		// UpdateWeatherFXOrigin replaces it.
		if (fxTransform) fxOffset = fxTransform.position - transform.position;

		// Add to support triggers
		UnitySingleton<WaterManager>.Instance.onWaterTriggersAssigned += OnWaterTriggersAssigned;
		UnitySingleton<WaterManager>.Instance.onWaterTriggersUnassigned += OnWaterTriggersUnassigned;
		// Replays water triggers that were assigned before this component subscribed, so they are
		// still added to the particle triggers.
		UnitySingleton<WaterManager>.Instance.IterateAllWaterTriggers(OnWaterTriggersAssigned);
	}

	private void OnEnable()
	{
		if (weatherSystem)
		{
			// Applied before subscribing so the effects match the current weather right away
			// instead of waiting for the next change.
			OnRainingStateChanged(weatherSystem.GetRainState());
			weatherSystem.onRainingStateChanged += OnRainingStateChanged;
			weatherSystem.onRainingValueChanged += OnRainingValueChanged;
		}
		if (gameplayCameraIndoorOutdoor)
		{
			gameplayCameraIndoorOutdoor.onIndoors += OnIndoors;
			gameplayCameraIndoorOutdoor.onOutdoors += OnOutdoors;
		}
		OnApplySettings();
		SaveGameManager.onApplySettings += OnApplySettings;
	}

	private void OnDisable()
	{
		if (weatherSystem)
		{
			weatherSystem.onRainingStateChanged -= OnRainingStateChanged;
			weatherSystem.onRainingValueChanged -= OnRainingValueChanged;
		}
		if (gameplayCameraIndoorOutdoor)
		{
			gameplayCameraIndoorOutdoor.onIndoors -= OnIndoors;
			gameplayCameraIndoorOutdoor.onOutdoors -= OnOutdoors;
		}
		SaveGameManager.onApplySettings -= OnApplySettings;
	}

	private void OnWaterTriggersAssigned(Water water, List<Collider> triggers)
	{
		foreach (GameplayCameraRainData supportData in supportTriggers)
		{
			foreach (Collider collider in triggers) supportData.AddTriggerCollider(collider);
		}
	}

	private void OnWaterTriggersUnassigned(Water water, List<Collider> triggers)
	{
		foreach (GameplayCameraRainData supportData in supportTriggers)
		{
			foreach (Collider collider in triggers) supportData.RemoveTriggerCollider(collider);
		}
	}

	private void Update()
	{
		UpdateWeatherFXOrigin();
		// Weather is re-evaluated at most once per WeatherInterval here; the event handlers below
		// call UpdateWeatherFX directly for an immediate response.
		if ((Time.time - weatherTime) >= WeatherInterval)
		{
			weatherTime = Time.time;
			UpdateWeatherFX();
		}
	}

	private void UpdateWeatherFXOrigin()
	{
		if (fxTransform)
		{
			if ((Time.time - fxTimeOrigin) >= FXOriginUpdateInterval)
			{
				fxTimeOrigin = Time.time;
				RaycastHit hit;
				// The ray starts 150 units above the camera and ends at the camera, so it finds
				// the highest surface over it. Example: with the camera at y 10 and a hit at y 40,
				// the offset y is 40 - 10 + 20 = 50, placing the effects at y 60. With no hit they
				// sit 20 units above the camera.
				if (Physics.Raycast(transform.position + (Vector3.up * FXHeightMaxDistanceOffset), Vector3.down, out hit, FXHeightMaxDistanceOffset, fxLayer, QueryTriggerInteraction.Ignore))
				{
					fxOffset = hit.point - transform.position + (Vector3.up * DefaultFXHeight);
				}
				else
				{
					fxOffset = Vector3.up * DefaultFXHeight;
				}
			}
			// Rotation is reset every frame so the effect volume stays world-aligned however the
			// camera turns. Its position follows the camera plus the last measured offset.
			fxTransform.transform.rotation = Quaternion.identity;
			fxTransform.transform.position = transform.position + fxOffset;
		}
	}
	
    private void UpdateWeatherFX()
	{
		// All three of the indoor/outdoor component, the tunnel component and the weather system
		// are needed; if any is missing, nothing changes, including the current effects.
		if (!gameplayCameraIndoorOutdoor || !gameplayCameraTunnel || !weatherSystem) return;

		bool bIsIndoors = gameplayCameraIndoorOutdoor.IsIndoors();
		bool bIsInTunnel = gameplayCameraTunnel.IsInTunnel();
		// Custom weather determine
		WeatherRainingType weatherType = WeatherRainingType.None;
		// The previous trigger is kept so the end of the method can tell whether to raise
		// onWeatherTriggerChanged.
		WeatherTrigger lastWeatherTrigger = weatherTrigger;
		weatherTrigger = null;
		// With no rain intensity, the type stays None and the overlap test is skipped, so
		// weatherTrigger stays null.
		if (rainState != WeatherIntensity.None)
		{
			weatherType = weatherSystem.GetDefaultRainingType();
			int overlappingCount = Physics.OverlapSphereNonAlloc(transform.position, WeatherCameraRadius, overlapping, weatherLayer, QueryTriggerInteraction.Collide);
			for (int i = 0; i < overlappingCount; i++)
			{
				// Each overlapping collider replaces the result, so the lookup for the last
				// collider examined is kept. A trigger reporting None overrides the default type
				// and stops the loop.
				weatherTrigger = UnityExtensions.GetComponentElseParent<WeatherTrigger>(overlapping[i]);
				if (weatherTrigger)
				{
					weatherType = weatherTrigger.GetWeatherRainingType();
					if (weatherType == WeatherRainingType.None) break;
				}
			}
		}
		// Rain fx
		SetWeatherFX(currentFX, false);
		string weatherSound = null;
		switch (weatherType)
		{
			case WeatherRainingType.Rain: rainData.Get(rainState, out weatherSound, out currentFX); break;
			case WeatherRainingType.Snow: snowData.Get(rainState, out weatherSound, out currentFX); break;
			default: break;
		}
		if (!bIsInTunnel)
		{
			// Rain sound
			if ((weatherType != currentRainingType) || (!rainEventInstance.isValid()))
			{
				// The sound restarts only when the weather type changes or the old instance is
				// gone, so an unchanged type keeps the same instance playing across updates.
				StopWeatherSound();
				// currentRainingType still holds the previous type here. So the intro fade is
				// skipped when switching from Rain to Snow, but not when starting from None. A
				// null or empty sound plays nothing.
				if ((weatherSound != null) && weatherSound.Length > 0) PlayWeatherSound(weatherSound, currentRainingType != WeatherRainingType.None);
			}
		}
		else
		{
			StopWeatherSound();
		}
		// Indoors, the particles are hidden unless rain collision quality is High. Otherwise they
		// play only while there is rain or snow intensity, a non-None type and no tunnel.
		if (bIsIndoors && (rainCollisionQuality != ParticleSystemCollisionQuality.High))
		{
			SetWeatherFX(currentFX, false);
		}
		else
		{
			SetWeatherFX(currentFX, ((rainState != WeatherIntensity.None) && bIsInTunnel == false && (weatherType != WeatherRainingType.None)));
		}
		// Updated only after the sound logic, which compares against the old value.
		currentRainingType = weatherType;

		// Update weather trigger
		if (weatherTrigger != lastWeatherTrigger) onWeatherTriggerChanged?.Invoke(weatherTrigger);
	}

	private void OnIsInTunnelChanged(TunnelTrigger currentTunnel, bool bIsInTunnel)
	{
		UpdateWeatherFX();
	}

	/// <summary>
	/// Copies the rain collision quality from the saved graphics settings into both particle sets
	/// and keeps it for the indoor check. Without a save manager or graphics data, the previous
	/// value stays.
	/// </summary>
	private void OnApplySettings()
	{
		if (SaveGameManager.Instance)
		{
			SaveGraphicsData graphicsData = SaveGameManager.Instance.GetGraphicsData();
			if (graphicsData != null)
			{
				rainCollisionQuality = graphicsData.rainCollisionQuality;
				if (snowData != null) snowData.SetCollisionQuality(rainCollisionQuality);
				if (rainData != null) rainData.SetCollisionQuality(rainCollisionQuality);
			}
		}
	}

	/// <summary>
	/// Stores the new intensity and re-evaluates at once instead of waiting up to WeatherInterval.
	/// </summary>
	private void OnRainingStateChanged(WeatherIntensity rainState)
	{
		this.rainState = rainState;
		UpdateWeatherFX();
	}

	private void OnRainingValueChanged(float rainValue)
	{
	}

	private void OnOutdoors()
	{
		UpdateWeatherFX();
	}

	private void OnIndoors()
	{
		UpdateWeatherFX();
	}

	/// <summary>
	/// Toggles emission on particle systems that are already playing rather than stopping them. A
	/// system that is not playing is started when enabling and left alone when disabling. Layers
	/// follow the gameplay camera object's layer.
	/// </summary>
	private void SetWeatherFX(ParticleSystem fxSystem, bool bPlaying)
	{
		if (!gameplayCameraIndoorOutdoor || !fxSystem || !gameplayCamera) return;

		fxSystem.gameObject.layer = gameplayCamera.gameObject.layer;
		ParticleSystem[] particleSystems = fxSystem.GetComponentsInChildren<ParticleSystem>();
		foreach (ParticleSystem particleSystem in particleSystems)
		{
			if (bPlaying)
			{
				if (particleSystem.isPlaying)
				{
					ParticleSystem.EmissionModule emission = particleSystem.emission;
					emission.enabled = true;
				}
				else
				{
					particleSystem.Play();
					particleSystem.gameObject.layer = gameplayCamera.gameObject.layer;
				}
			}
			else
			{
				if (particleSystem.isPlaying)
				{
					ParticleSystem.EmissionModule emission = particleSystem.emission;
					emission.enabled = false;
				}
			}
		}
	}

	private void PlayWeatherSound(string sound, bool bSkipIntroFade)
    {
		// Does nothing while an instance already exists, so at most one weather sound instance is
		// held at a time.
		if (!rainEventInstance.isValid())
		{
			rainEventInstance = RuntimeManager.CreateInstance(sound);
			if (rainEventInstance.isValid())
			{
				// FMOD parameters are floats, so the flag is passed as 1 or 0.
				rainEventInstance.setParameterByName("SkipIntroFade", System.Convert.ToSingle(bSkipIntroFade));
				rainEventInstance.start();
			}
		}
	}

    private void StopWeatherSound()
    {
		// Fades out, releases and clears the handle, so isValid reports false and the next
		// PlayWeatherSound creates a new instance.
		if (rainEventInstance.isValid())
		{
			rainEventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			rainEventInstance.release();
			rainEventInstance.clearHandle();
		}
	}

	private void OnDestroy()
	{
		// Stops immediately because the component is going away, without the fade-out used in
		// StopWeatherSound.
		if (rainEventInstance.isValid())
		{
			rainEventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			rainEventInstance.release();
		}

		// Remove water triggers
		if (UnitySingleton<WaterManager>.InstanceExists)
		{
			UnitySingleton<WaterManager>.Instance.onWaterTriggersAssigned -= OnWaterTriggersAssigned;
			UnitySingleton<WaterManager>.Instance.onWaterTriggersUnassigned -= OnWaterTriggersUnassigned;
		}
	}

    /// <summary>
    /// Type chosen on the last UpdateWeatherFX; None until an update finds rain or snow.
    /// </summary>
    public WeatherRainingType GetWeatherRainingType()
    {
		return currentRainingType;
    }

	public WeatherTrigger GetWeatherTrigger()
    {
		return weatherTrigger;
    }
}
