/*
 * Holds the game options: six audio volumes, gamepad and display toggles, the splitscreen mode and
 * the physics precision. PostLoad first resets everything to the defaults if the saved version is
 * older than CurrentVersion. It then pushes each volume into its FMOD bus or VCA and applies the
 * player-one gamepad choice to Rewired player 0. The public SetVolume(path, volume) only records a
 * value in the field that matches the path. The private SetVolume overload is the one that sends a
 * value to FMOD.
 */
using System;
using FMOD.Studio;
using FMODUnity;
using Rewired;
using UnityEngine;

[Serializable]
public class SaveOptionsData : ISaveGame
{
    /// <summary>
    /// A new instance starts with version 0. Until Default sets version, PostLoad treats it as
    /// outdated.
    /// </summary>
    private const int CurrentVersion = 1;

    public int version;

    /// <summary>
    /// These paths are both the FMOD lookup keys and the keys that the public SetVolume compares
    /// against.
    /// </summary>
    public const string BUS_Master = "bus:/";
    public const string VCA_Music = "vca:/Music";
    public const string VCA_Sfx = "vca:/SFX";
    public const string VCA_EnvironmentalMusic = "vca:/EnvironmentalMusic";
    public const string VCA_Pets = "vca:/Pets";
    public const string VCA_Vehicles = "vca:/Vehicles";

    public float MasterVolume = 1.0f;

    public float MusicVolume = 1.0f;

    public float SFXVolume = 1.0f;

    public float EnvironmentalMusic = 1.0f;

    public float PetsVolume = 1.0f;

    public float VehiclesVolume = 1.0f;

    public bool bUsePlayerOneGamepad = true;

    public bool bShowDroneCam = true;

    public bool bShowPetNames = true;

    public bool bShowPlayerNames = true;

    public bool bShowInputHints = true;

    public bool bOnlyFriends;

    public SplitscreenMode splitScreenMode;

    public PhysicsPrecisionMode physicsPrecision;

    public void Default()
    {
        version = CurrentVersion;
        MasterVolume = 1f;
        MusicVolume = 1f;
        SFXVolume = 1f;
        EnvironmentalMusic = 1f;
        PetsVolume = 1f;
        VehiclesVolume = 1f;
        bUsePlayerOneGamepad = true;
        bOnlyFriends = false;
        bShowDroneCam = true;
        bShowPetNames = true;
        bShowPlayerNames = true;
        bShowInputHints = true;
        splitScreenMode = SplitscreenMode.Horizontal;
        physicsPrecision = PhysicsPrecisionMode.High;
    }

    public void PreSave()
    {
    }

    public void PostLoad()
    {
        // For example, a save with version 0 has 0 < 1, so Default overwrites every loaded value,
        // including the volumes, before they are applied below.
        if(version < CurrentVersion)
        {
            Default();
        }
        // Only the master path is a bus, and the rest are VCAs, so the bBus flag picks which FMOD
        // getter is used.
        SetVolume(MasterVolume, BUS_Master, true);
        SetVolume(MusicVolume, VCA_Music, false);
        SetVolume(SFXVolume, VCA_Sfx, false);
        SetVolume(EnvironmentalMusic, VCA_EnvironmentalMusic, false);
        SetVolume(PetsVolume, VCA_Pets, false);
        SetVolume(VehiclesVolume, VCA_Vehicles, false);

        PostLoad_PlayerOneGamepad();
    }

    private void PostLoad_PlayerOneGamepad()
    {
        Player player = ReInput.players.GetPlayer(0);
        if(player != null)
        {
            // Excluding player 0 from auto-assignment keeps Rewired from giving it a joystick
            // later while the gamepad option is off.
            player.controllers.excludeFromControllerAutoAssignment = !bUsePlayerOneGamepad;

            if(!bUsePlayerOneGamepad)
            {
                // Forcibly removes every gamepad from being assigned this player
                // This is needed because Rewired can be loaded BEFORE this save file (causing the gamepad to assign itself momentarily)
                player.controllers.RemoveController(ControllerType.Joystick, 0);
            }
            else
            {
                // Joystick id 0 is added back when the option is on, undoing an earlier removal.
                player.controllers.AddController(ControllerType.Joystick, 0, true);
            }

            // Resync gamepads as a correction if it was wrongly assigned
            ReInput.controllers.AutoAssignJoysticks();
        }
    }

    /// <summary>
    /// A handle that is not valid is skipped without a message. An exception is logged rather than
    /// rethrown, so one failing path does not stop PostLoad from applying the remaining volumes.
    /// </summary>
    private void SetVolume(float volume, string path, bool bBus)
    {
        try
        {
            if(bBus)
            {
                Bus bus = RuntimeManager.GetBus(path);
                if(bus.isValid())
                {
                    bus.setVolume(volume);
                }
            }
            else
            {
                VCA vca = RuntimeManager.GetVCA(path);
                if(vca.isValid())
                {
                    vca.setVolume(volume);
                }
            }
        }
        catch(Exception e)
        {
            Debug.LogError(e.ToString());
        }
    }

    public void SetVolume(string path, float volume)
    {
        // A path that matches none of the constants leaves every field unchanged.
        if(path == BUS_Master)
        {
            MasterVolume = volume;
        }
        else if(path == VCA_Music)
        {
            MusicVolume = volume;
        }
        else if(path == VCA_Sfx)
        {
            SFXVolume = volume;
        }
        else if(path == VCA_EnvironmentalMusic)
        {
            EnvironmentalMusic = volume;
        }
        else if(path == VCA_Pets)
        {
            PetsVolume = volume;
        }
        else if(path == VCA_Vehicles)
        {
            VehiclesVolume = volume;
        }
    }

    public bool IsValid()
    {
        // Always returns true, because no option value is checked.
        return true;
    }
}
