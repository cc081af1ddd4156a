/*
 * Builds the audio options page as volume sliders: one for the master FMOD bus and one for each
 * VCA. Each slider starts at the live FMOD volume. Every change is stored in the in-memory options
 * data under the slider's FMOD path and also applied straight to the bus or VCA. An invalid handle
 * skips that slider. Each call catches and logs its own exception, so one failed lookup does not
 * stop the other sliders.
 */
using FMOD.Studio;
using FMODUnity;
using Rewired;
using System;
using UnityEngine;
using UnityEngine.UI;

public class UIOptionsAudioPage : UIOptionsPage
{
    protected override void CreateOptionsPage_Internal(Player player)
    {
        CreateMusicVolumeSlider("Master", "bus:/", true);
        CreateMusicVolumeSlider("Music", "vca:/Music", false);
        CreateMusicVolumeSlider("Environmental Music", "vca:/EnvironmentalMusic", false);
        CreateMusicVolumeSlider("SFX", "vca:/SFX", false);
        CreateMusicVolumeSlider("Pets", "vca:/Pets", false, true);
        CreateMusicVolumeSlider("Vehicles", "vca:/Vehicles", false, true);
    }

    /// <summary>
    /// bBus selects a Bus or a VCA lookup; apart from the handle type, the two branches do the same
    /// thing.
    /// </summary>
    private void CreateMusicVolumeSlider(string textTitle, string path, bool bBus, bool bTab = false)
    {
        try
        {
            if (!bBus)
            {
                VCA vca = RuntimeManager.GetVCA(path);

                if (vca.isValid())
                {
                    // Only the first out value seeds the slider; the second is not used.
                    vca.getVolume(out float fValue, out float fHiddenDSPFinalValue);

                    // This lambda saves each value under path; the changed-delegate added below
                    // applies the same value to FMOD right away.
                    UIOptionsMenuSettingSlider slider = CreateOption(textTitle, fValue, (float x) =>
                    {
                        SaveOptionsData optionsData = SaveGameManager.Instance.GetOptionsData();
                        if (optionsData != null)
                        {
                            optionsData.SetVolume(path, x);
                        }
                    }
                        , 0.0f, 1.0f, null, bTab);

                    if (slider)
                    {
                        slider.AddOnChangedDelegate((float x) =>
                        {
                            // The lambda keeps the handle, so validity is checked again each time
                            // the slider moves.
                            if (vca.isValid())
                            {
                                vca.setVolume(x);
                            }
                        });
                    }
                }
            }
            else
            {
                Bus bus = RuntimeManager.GetBus(path);

                if (bus.isValid())
                {
                    bus.getVolume(out float fValue, out float fHiddenDSPFinalValue);

                    UIOptionsMenuSettingSlider slider = CreateOption(textTitle, fValue, (float x) =>
                    {
                        SaveOptionsData optionsData = SaveGameManager.Instance.GetOptionsData();
                        if (optionsData != null)
                        {
                            optionsData.SetVolume(path, x);
                        }
                    }
                        , 0.0f, 1.0f, null, bTab);

                    if (slider)
                    {
                        slider.AddOnChangedDelegate((float x) =>
                        {
                            if (bus.isValid())
                            {
                                bus.setVolume(x);
                            }
                        });
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError(ex.ToString());
        }
    }
}
