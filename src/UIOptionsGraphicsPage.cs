/*
 * Builds the graphics options page from the saved graphics data; if there is none, no rows are
 * created. The toggles and the render-distance slider write straight into the data object fetched
 * at build time. Each helper fetches the data again and builds a selection row whose index maps
 * onto an enum, a fixed label list, or Unity's quality-level or resolution lists. Rows are created
 * in call order under the same layout root. No value reaches the data until the page applies. The
 * antialiasing helper also creates a dependent SMAA quality row and shows or hides it as the mode
 * changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

/// <summary>
/// For Graphics options
/// </summary>
public class UIOptionsGraphicsPage : UIOptionsPage
{
    protected override void CreateOptionsPage_Internal(Rewired.Player player)
    {
        var graphicsData = SaveGameManager.Instance.GetGraphicsData();
        if (graphicsData == null)
        {
            return;
        }

        CreateFullScreenModeOption("Window Mode");
        CreateResolutionOption("Resolution");
        CreateGraphicsQualityLevelOption("Quality");
        CreateVSync("VSync");
        CreateAntiAlisingOption("AntiAliasing");
        CreateShadows("Shadows");
        CreateShadowResolution("Shadow Resolution");

        // The slider is limited to 0.4–1; discarding returns it to the value it had when the page
        // was built.
        CreateOption("Render Distance", graphicsData.renderDistance, (x) =>
        {
            graphicsData.renderDistance = x;
        },0.4f,1f);

        CreateOptionBool("Sun Flare", graphicsData.bSunFlare, (x) =>
        {
            graphicsData.bSunFlare = x;
        });

        CreateOptionBool("Tessellation", graphicsData.bTessellation, (x) =>
        {
            graphicsData.bTessellation = x;
        });

        CreateRainQuality("Rain Quality");

        CreateOptionBool("Occlusion Culling", graphicsData.bOcclusionCulling, (X) =>
        {
            graphicsData.bOcclusionCulling = X;
        });

        CreateOptionBool("Allow HDR", graphicsData.bAllowHDR, (X) =>
        {
            graphicsData.bAllowHDR = X;
        });
    }

    private UIOptionsMenuSettingSelection CreateVSync(string title)
    {
        var graphicsData = SaveGameManager.Instance.GetGraphicsData();

        // The saved vSync value cast to int picks the label by position: 0 OFF, 1 ON, 2 HALF. The
        // row clamps out-of-range values, so a saved 5 shows HALF.
        string[] selections = { "OFF", "ON", "HALF" };
        var selectedIndex = (int)(graphicsData.vSync);
        return CreateOption(title, selections, selectedIndex, (x) =>
        {
            if (graphicsData != null)
            {
                graphicsData.vSync = x;
            }
        });
    }

    private UIOptionsMenuSettingSelection CreateRainQuality(string title)
    {
        var graphicsData = SaveGameManager.Instance.GetGraphicsData();

        // Enum.GetNames lists names sorted by underlying value, so the enum's integer value
        // doubles as the row index and the chosen index casts straight back.
        var selections = Enum.GetNames(typeof(ParticleSystemCollisionQuality));
        var selectedIndex = (int)graphicsData.rainCollisionQuality;
        return CreateOption(title, selections, selectedIndex, (x) =>
        {
            if (graphicsData != null)
            {
                graphicsData.rainCollisionQuality = (ParticleSystemCollisionQuality)x;
            }
        });
    }

    private UIOptionsMenuSettingSelection CreateShadows(string title)
    {
        var graphicsData = SaveGameManager.Instance.GetGraphicsData();

        var selections = Enum.GetNames(typeof(ShadowQuality));
        // Same index-equals-value mapping as the rain row, here over ShadowQuality.
        var selectedIndex = (int)graphicsData.shadows;
        return CreateOption(title, selections, selectedIndex, (x) =>
        {
            if (graphicsData != null)
            {
                graphicsData.shadows = (ShadowQuality)x;
            }
        });
    }

    private UIOptionsMenuSettingSelection CreateShadowResolution(string title)
    {
        var graphicsData = SaveGameManager.Instance.GetGraphicsData();

        var selections = Enum.GetNames(typeof(ShadowResolution));
        // Same index-equals-value mapping over ShadowResolution.
        var selectedIndex = (int)graphicsData.shadowResolution;
        return CreateOption(title, selections, selectedIndex, (x) =>
        {
            if (graphicsData != null)
            {
                graphicsData.shadowResolution = (ShadowResolution)x;
            }
        });
    }

    private UIOptionsMenuSettingSelection CreateGraphicsQualityLevelOption(string title)
    {
        var graphicsData = SaveGameManager.Instance.GetGraphicsData();

        // Labels come from the project's quality levels, and the saved level is clamped into
        // range. With 6 levels, a saved 7 shows index 5, and applying writes 5 back.
        var selections = QualitySettings.names;
        var selectedIndex = Mathf.Clamp(graphicsData.qualityLevel, 0, selections.Length - 1);
        return CreateOption(title, selections, selectedIndex, (x) =>
        {
            if (graphicsData != null)
            {
                graphicsData.qualityLevel = x;
            }
        });
    }

    private UIOptionsMenuSettingSelection CreateAntiAlisingOption(string title)
    {
        var graphicsData = SaveGameManager.Instance.GetGraphicsData();

        // The index is cast straight to WobblyAntialiasing, so the label at each position must
        // name the enum value with that integer.
        string[] antialiasingOptions = { "None", "FXAA", "SMAA", "TAA", "CTAA" };
        var selectedIndex = (int)(graphicsData.antialiasingMode);
        var selection = CreateOption(title, antialiasingOptions, selectedIndex, (x) =>
        {
            if (graphicsData != null)
            {
                WobblyAntialiasing antialiasingMode = (WobblyAntialiasing)x;
                graphicsData.antialiasingMode = antialiasingMode;
            }
        });

        // The SMAA quality row is created right after this one with its tab enabled, so it sits
        // just below as a sub-option.
        var smaaOption = CreateSMAAQualityOption("SMAA Quality", true);
        // Shows the SMAA row only while the SMAA mode is selected. The check runs on every index
        // change and when the page replays change events on show, so visibility follows the
        // current selection.
        selection.AddOnChangedDelegate((x) =>
        {
            WobblyAntialiasing antialiasingMode = (WobblyAntialiasing)x;
            if (smaaOption)
            {
                smaaOption.SetShow(antialiasingMode == WobblyAntialiasing.SubpixelMorphologicalAntialiasing ? true : false);
            }
        });
        return selection;
    }

    private UIOptionsMenuSettingSelection CreateSMAAQualityOption(string title, bool bTab)
    {
        var graphicsData = SaveGameManager.Instance.GetGraphicsData();
        // Uses the index-equals-value mapping over SMAA quality names; bTab is passed through to
        // turn on the row's tab object.
        var selections = Enum.GetNames(typeof(SubpixelMorphologicalAntialiasing.Quality));
        var selectedIndex = (int)graphicsData.smaaQuality;
        var selection = CreateOption(title, selections, selectedIndex, (x) =>
        {
            if (graphicsData != null)
            {
                graphicsData.smaaQuality = (SubpixelMorphologicalAntialiasing.Quality)x;
            }
        }, bTab);

        return selection;
    }

    private UIOptionsMenuSettingSelection CreateFullScreenModeOption(string title)
    {
        var graphicsData = SaveGameManager.Instance.GetGraphicsData();


        // The starting index comes from the live screen mode, not the saved one, so the row shows
        // what the window is doing right now.
        var selectedIndex = (int)Screen.fullScreenMode;
        var selections = Enum.GetNames(typeof(FullScreenMode));
        return CreateOption(title, selections, selectedIndex, (int x) =>
        {
            if (graphicsData != null)
            {
                graphicsData.fullScreenMode = (FullScreenMode)x;
            }
        });
    }

    private UIOptionsMenuSettingSelection CreateResolutionOption(string title)
    {
        var graphicsData = SaveGameManager.Instance.GetGraphicsData();

        // Builds one "W x H" label per distinct size, dropping later entries with the same size.
        // The active index is set when an entry's full ToString, which includes the refresh rate,
        // matches the current resolution.
        var resolutions = Screen.resolutions;
        var currentResolution = Screen.currentResolution;
        var resolutionStrings = new List<string>(resolutions.Length);
        int activeResolutionIndex = -1;
        // Example: entries 1280x720@60 and 1920x1080@60 with the current resolution 1920x1080@60
        // give labels ["1280 x 720", "1920 x 1080"] and index 1.
        for (int i = 0; i < resolutions.Length; i++)
        {
            var resolution = resolutions[i];
            string resString = resolution.width.ToString() + " x " + resolution.height.ToString();
            if (!resolutionStrings.Contains(resString))
            {
                resolutionStrings.Add(resString);
                if(resolution.ToString() == currentResolution.ToString())
                {
                    activeResolutionIndex = resolutionStrings.Count - 1;
                }
            }
        }

        // If no entry matched, the current size is added as a label and selected, so the row
        // always has a valid starting index.
        if(activeResolutionIndex == -1)
        {
            string resString = currentResolution.width.ToString() + " x " + currentResolution.height.ToString();
            resolutionStrings.Add(resString);
            activeResolutionIndex = resolutionStrings.Count - 1;
        }

        return CreateOption(title, resolutionStrings.ToArray(), activeResolutionIndex, (int x) =>
        {
            var resolutionString = resolutionStrings[x];
            if (graphicsData != null)
            {
                // Splitting "1920 x 1080" on 'x' gives "1920 " and " 1080"; Convert.ToInt32
                // accepts the surrounding spaces.
                var values = resolutionString.Split('x');
                graphicsData.width = Convert.ToInt32(values[0]);
                graphicsData.height = Convert.ToInt32(values[1]);
                // The refresh rate is taken from the resolution captured when the page was built,
                // not from the chosen entry.
                graphicsData.preferredRefreshRate = currentResolution.refreshRate; // sync preffered refresh rate so nothing funky happens
            }
        });
    }
}
