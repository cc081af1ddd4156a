/*
 * Switches an ambience between two FMOD events depending on how many of this machine's local
 * players are inside the trigger. It plays the all-players event when every local controller's
 * player is inside, the partial event when only some are, and silence when none are.
 * CheckLocalSound recomputes the mode on each local enter or exit and whenever a local controller
 * is assigned or unassigned. PlayAmbience acts only when the mode changes. Play carries the
 * timeline position from the old instance to the new one, so the swap stays in step.
 */
using FMODUnity;
using UnityEngine;
using System.Collections.Generic;

public class WobblySoundEmitterSplitscreen : WobblyPlayerCharacterTrigger
{
    [SerializeField] private bool bTriggerCueOnSwitch = true;
    [SerializeField] private bool bAllowFadeOut = true;

    [SerializeField][EventRef] private string allPlayersSound = null;
    [SerializeField][EventRef] private string partialPlayersSound = null;

    private FMOD.Studio.EventInstance soundInstance;

    /// <summary>
    /// Starts as None, so a None request before anything has played returns early.
    /// </summary>
    private EmitterSpliscreenMode activeMode;

    private List<PlayerController> localControllers = new List<PlayerController>();

    private void OnEnable()
    {
        // Subscribes to controller changes so that players joining or leaving on this machine
        // re-evaluate the mode.
        if (GameInstance.Instance)
        {
            GameInstance.Instance.onAssignedPlayerController += OnAssignedPlayerController;
            GameInstance.Instance.onUnassignedPlayerController += OnUnassignedPlayerController;
        }
    }

    private void OnDisable()
    {
        if (GameInstance.InstanceExists)
        {
            GameInstance.Instance.onAssignedPlayerController -= OnAssignedPlayerController;
            GameInstance.Instance.onUnassignedPlayerController -= OnUnassignedPlayerController;
        }
    }

    private enum EmitterSpliscreenMode
    {
        None,
        All,
        Partial
    }

    private void PlayAmbience(EmitterSpliscreenMode mode)
    {
        if (activeMode == mode)
        {
            return;
        }

        activeMode = mode;

        switch (mode)
        {
            case EmitterSpliscreenMode.All:
                Play(allPlayersSound);
                break;
            case EmitterSpliscreenMode.Partial:
                Play(partialPlayersSound);
                break;
            case EmitterSpliscreenMode.None:
                if (soundInstance.isValid())
                {
                    if (bAllowFadeOut)
                    {
                        soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    }
                    else
                    {
                        soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                    }

                    soundInstance.release();

                    soundInstance.clearHandle();
                }
                break;
        }
    }

    private void Play(string sound)
    {
        int position = 0;

        if (soundInstance.isValid())
        {
            // Timeline position in milliseconds. It stays 0 when nothing was playing, so a first
            // start begins at the top.
            soundInstance.getTimelinePosition(out position);

            if (bTriggerCueOnSwitch)
            {
                soundInstance.triggerCue();
            }
            else
            {
                soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            }

            // The old handle is released here and then overwritten by the new instance.
            soundInstance.release();
        }

        soundInstance = RuntimeManager.CreateInstance(sound);
        soundInstance.setTimelinePosition(position);
        soundInstance.start();
    }

    private void CheckLocalSound()
    {
        List<PlayerCharacter> overlappingLocalPlayers = GetOverlappingLocalPlayers();
        UnitySingleton<GameInstance>.Instance.GetLocalPlayerControllersNonAlloc(localControllers);

        // Example: two local controllers with one player inside gives Partial, both inside gives
        // All, and none inside gives None.
        if (overlappingLocalPlayers.Count == 0)
        {
            PlayAmbience(EmitterSpliscreenMode.None);
        }
        else if (localControllers.Count != overlappingLocalPlayers.Count)
        {
            PlayAmbience(EmitterSpliscreenMode.Partial);
        }
        else
        {
            PlayAmbience(EmitterSpliscreenMode.All);
        }
    }

    protected override void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnLocalPlayerEnter(playerCharacter);

        CheckLocalSound();
    }

    protected override void OnLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnLocalPlayerExit(playerCharacter);

        CheckLocalSound();
    }

    protected override void OnLastLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnLastLocalPlayerExit(playerCharacter);

        PlayAmbience(EmitterSpliscreenMode.None);
    }

    private void OnUnassignedPlayerController(PlayerController playerController)
    {
        if (playerController.IsLocal())
        {
            CheckLocalSound();
        }
    }

    private void OnAssignedPlayerController(PlayerController playerController)
    {
        if (playerController.IsLocal())
        {
            CheckLocalSound();
        }
    }

    private void OnDestroy()
    {
        // Destruction stops the sound immediately, whatever bAllowFadeOut says.
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }
}
