/*
 * Holds two serializable ISaveGame records. SaveGraphicsData keeps display and quality settings
 * and pushes them into Screen and QualitySettings whenever PostLoad runs. SaveInfoData remembers
 * which save slot was used last. Field initializers cover fields missing from JSON, and Default
 * resets every field.
 */
using System;
using UnityEngine;
using HawkNetworking;
using UnityEngine.Rendering.PostProcessing;

[Serializable]
public class SaveGraphicsData : ISaveGame
{
    /// <summary>
    /// Files saved with a lower version are reset to defaults on load.
    /// </summary>
    const int CurrentVersion = 1;

    public int version;
    public int width;
    public int height;
    public int preferredRefreshRate;
    public FullScreenMode fullScreenMode;
    public int qualityLevel;
    public WobblyAntialiasing antialiasingMode;
    public int vSync;
    public ShadowQuality shadows;
    public ShadowResolution shadowResolution;
    public float renderDistance = 0.5f; //Default to 50%
    public bool bSunFlare = true;
    public bool bTessellation = true;
    public ParticleSystemCollisionQuality rainCollisionQuality;

    public bool bOcclusionCulling = true;

    public SubpixelMorphologicalAntialiasing.Quality smaaQuality = SubpixelMorphologicalAntialiasing.Quality.High;

    public bool bAllowHDR = true;

    public void Default()
    {
        // Stamping the current version keeps PostLoad from resetting the data again.
        version = CurrentVersion;

        // Defaults follow the current display mode and quality level rather than fixed numbers.
        width = Screen.currentResolution.width;
        height = Screen.currentResolution.height;
        preferredRefreshRate = Screen.currentResolution.refreshRate;

        fullScreenMode = FullScreenMode.FullScreenWindow;
        qualityLevel = QualitySettings.GetQualityLevel();

        antialiasingMode = WobblyAntialiasing.CinematicTemporalAntialiasing;
        vSync = QualitySettings.vSyncCount;
        shadows = ShadowQuality.All;
        shadowResolution = ShadowResolution.Medium;

        renderDistance = 0.5f; //Default to 50%
        bSunFlare = true;
        bTessellation = true;

        rainCollisionQuality = ParticleSystemCollisionQuality.High;

        bOcclusionCulling = true;

        smaaQuality = SubpixelMorphologicalAntialiasing.Quality.High;

        bAllowHDR = true;
    }

    public void PreSave()
    {
    }

    /// <summary>
    /// Runs after every load and again from ApplyAllSettings, so it both corrects the values and
    /// applies them to the engine.
    /// </summary>
    public void PostLoad()
    {
        if (version < CurrentVersion)
        {
            Default();
        }

        // Keeps render distance between 40% and 100%; a saved 0.2 becomes 0.4.
        renderDistance = Mathf.Clamp(renderDistance, 0.4f, 1f);

        Screen.SetResolution(width, height, fullScreenMode, preferredRefreshRate);
        QualitySettings.SetQualityLevel(qualityLevel);
        QualitySettings.vSyncCount = vSync;
        QualitySettings.shadows = shadows;
        QualitySettings.shadowResolution = shadowResolution;
    }

    public bool IsValid()
    {
        return true;
    }
}

[Serializable]
public class SaveInfoData : ISaveGame
{
    public int lastLoadedSlot;

    public void Default()
    {
        lastLoadedSlot = 1;
    }

    public void PreSave()
    {
    }

    public void PostLoad()
    {
        // Slots are numbered from 1. A stored 0 becomes 1 and a stored 9 becomes Max_Save_Slots.
        lastLoadedSlot = Mathf.Clamp(lastLoadedSlot, 1, SaveGameManager.Max_Save_Slots);
    }

    public bool IsValid()
    {
        return true;
    }
}
