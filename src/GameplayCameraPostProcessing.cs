using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

[DisallowMultipleComponent]
[RequireComponent(typeof(PostProcessVolume))]
[RequireComponent(typeof(PostProcessLayer))]
public class GameplayCameraPostProcessing : MonoBehaviour
{
    [SerializeField]
    private PostProcessingProfileData defaultProfile;
    [SerializeField]
    private PostProcessingProfileData underwaterProfile;
    [SerializeField]
    private PostProcessingProfileData toxicWaterProfile;

    private PostProcessVolume postProcessVolume;
    private PostProcessLayer postProcessLayer;
    private GameplayCameraWater gameplayCameraWater;
    private GameplayCamera gameplayCamera;

    private void Awake()
    {
        postProcessVolume = GetComponent<PostProcessVolume>();
        postProcessLayer = GetComponent<PostProcessLayer>();
        gameplayCameraWater = GetComponent<GameplayCameraWater>();
        gameplayCamera = GetComponent<GameplayCamera>();

		// The volume layer follows the camera's culling mask so volumes on hidden layers do not
		// apply.
		if (gameplayCamera)
		{
			gameplayCamera.onCullingMaskChanged += OnCullingMaskChanged;
		}

		// Default to SubpixelMorphologicalAntialiasing
		SetAntialiasingMode(WobblyAntialiasing.SubpixelMorphologicalAntialiasing);
	}

    private void OnEnable()
    {
		OnApplySettings();
		SaveGameManager.onApplySettings += OnApplySettings;

		// Width and height might be different as we might resize the render target, causing a history reset to be required
		if (UnitySingleton<DynamicResolutionManager>.Instance)
			UnitySingleton<DynamicResolutionManager>.Instance.onResolutionScaleChanged += OnDynamicResolutionChanged;
	}

    private void OnDisable()
    {
		SaveGameManager.onApplySettings -= OnApplySettings;

		// Unsubscribe from DynamicResolutionManager events
		if (UnitySingleton<DynamicResolutionManager>.InstanceExists)
			UnitySingleton<DynamicResolutionManager>.Instance.onResolutionScaleChanged -= OnDynamicResolutionChanged;
	}

	private void Update()
	{
		if (!postProcessVolume || !gameplayCameraWater || !defaultProfile) return;

		// While the camera is disabled the profile is left as is and the dirty flag is not
		// touched.
		if (!gameplayCamera.enabled || !gameplayCamera.GetCamera().enabled) return;

		PostProcessProfile profile = null;
		PostProcessingProfileData profileData = gameplayCameraWater.GetWaterPostProcessing();
		if (profileData) profile = profileData.GetProfile();
		// Water profile data without a profile falls back to the default as well.
		if (profile == null) profile = defaultProfile.GetProfile();

		// Only change profile if need to, otherwise the effects will reset each time it changed
		if (profile != postProcessVolume.sharedProfile)
        {
			postProcessVolume.sharedProfile = profile;

			// Rebuilds temporal effects the first time they render (to sync with the new post-process stack configuration)
			postProcessLayer.bEffectsDirty = true;
		}
		else
        {
			// Cleared on unchanged frames so temporal effects rebuild only once per profile
			// switch.
			postProcessLayer.bEffectsDirty = false;
		}

		// Disable completely as we dont need it otherwise, and we dont want bEffects to be automatically changed for us
		if (profile == null)
        {
			// A null profile can only come from the default data, and the volume is switched off
			// instead of running with nothing.
			postProcessVolume.enabled = false;
			return;
		}

		postProcessVolume.enabled = true;
	}

	private void OnDynamicResolutionChanged(float resoScale)
    {
		// Width and height might be different as we might resize the render target, causing a history reset to be required
		if (postProcessLayer) postProcessLayer.ResetHistory();

	}

	private void OnCullingMaskChanged(GameplayCamera gameplayCamera, int cullingMask)
	{
		if (postProcessLayer) postProcessLayer.volumeLayer = cullingMask;
	}

	public void SetPostProcessingEnabled(bool bEnabled)
    {
		if (postProcessLayer)
		{
			postProcessLayer.enabled = bEnabled;
		}
	}

	public void SetAntialiasingMode(WobblyAntialiasing mode)
    {
		PostProcessLayer.Antialiasing result = PostProcessLayer.Antialiasing.None;

		bool bIsUsingCTAA = false;
		if (mode == WobblyAntialiasing.CinematicTemporalAntialiasing)
        {
			// CTAA has no post-process mode of its own, so the layer runs TAA and the CTAA script
			// is enabled on top of it.
			bIsUsingCTAA = true;
			// Uses TAA internally
			result = (PostProcessLayer.Antialiasing)WobblyAntialiasing.TemporalAntialiasing;
		}
		else
        {
			// The cast relies on the other WobblyAntialiasing values matching
			// PostProcessLayer.Antialiasing numerically.
			result = (PostProcessLayer.Antialiasing)(int)mode;
		}

		// Enable/Disable the CTAA script
		CTAA_PC CTAAComponent = GetComponent<CTAA_PC>();
		// On consoles the CTAA script stays off, leaving plain TAA.
		if (CTAAComponent) CTAAComponent.enabled = (bIsUsingCTAA && !Application.isConsolePlatform);

		if (postProcessLayer) postProcessLayer.antialiasingMode = result;
	}

	public void SetSMAAQuality(SubpixelMorphologicalAntialiasing.Quality quality)
    {
		if (postProcessLayer) postProcessLayer.subpixelMorphologicalAntialiasing.quality = quality;
	}

    private void OnApplySettings()
    {
		// Unlike the weather component, this assumes SaveGameManager.Instance is present when
		// enabled.
		SaveGraphicsData graphicsData = SaveGameManager.Instance.GetGraphicsData();
		if (graphicsData != null)
		{
			SetAntialiasingMode(graphicsData.antialiasingMode);
			SetSMAAQuality(graphicsData.smaaQuality);
		}
	}
}
