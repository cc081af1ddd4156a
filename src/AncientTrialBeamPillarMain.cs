/*
 * Runs a central pillar puzzle: orbs are hooked onto a fixed list of stages, and when every stage
 * holds the right orb a beam fires and a door opens. The server keeps the hooked orbs and
 * broadcasts their count; each receiver stores the count and restarts Animate, which plays sounds
 * and fades stage glows. When Animate ends on the server, it compares each orb's type with its
 * stage. A match sends the beam RPC, and during the beam the completion RPC opens the door. A
 * mismatch plays the wrong cue and clears all hooks. FMOD instances made along the way are stopped
 * and released in OnDestroy.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class AncientTrialBeamPillarMain : HawkNetworkBehaviour
{ 
    // Properties
    byte RPC_CLIENT_SET_HOOKED_INDEX;
    byte RPC_CLIENT_ON_COMPLETE;
    byte RPC_CLIENT_CENTER_ON_WRONG;
    byte RPC_CLIENT_CENTER_ON_CORRECT;
    byte RPC_CLIENT_SHOOT_COMPLETE_BEAM;
    byte RPC_CLIENT_PLAY_CHECKING_SOUND;

    /// <summary>
    /// Ordered stage slots. The length caps how many orbs can be hooked, and each orb in
    /// hookedStages is checked against the correctType of the stage at the same index.
    /// </summary>
    [SerializeField] AncientTrialBeamPillarMainData[] stages;
    [SerializeField] Transform beamDoorStartTransform;
    [SerializeField] Transform beamDoorEndTransform;
    [SerializeField] LineRenderer beamRenderer;
    /// <summary>
    /// Parsed as a GUID in OnComplete to find the door; a string that fails to parse means no door
    /// is opened.
    /// </summary>
    [SerializeField] string pillarDoorGUIDStr;
    /// <summary>
    /// Glow target passed to AnimateGlow for hooked stages; unhooked stages fade to 0 instead.
    /// </summary>
    [SerializeField] float maxGlow = 5f;
    [SerializeField, FMODUnity.EventRef] string partFilledSound = "event:/Objects/TrialsMission/Objects_Trial1_CentrePillar_PartFilled";
    [SerializeField, FMODUnity.EventRef] string correctSound = "event:/Objects/TrialsMission/Objects_Trial1_CentrePillar_FilledUp_Correct";
    [SerializeField, FMODUnity.EventRef] string wrongSound = "event:/Objects/TrialsMission/Objects_Trial1_CentrePillar_FilledUp_Wrong";
    [SerializeField, FMODUnity.EventRef] string beamSound = "event:/Objects/TrialsMission/Objects_Trial1_LightBeam";
    [SerializeField, FMODUnity.EventRef] string checkingSound = "event:/Objects/TrialsMission/Objects_Trial1_CentrePillar_CheckingOrder";
    [SerializeField] SoundRoomData soundRoom;
    [SerializeField] BaseParticle hintParticle;
    
    // runtime
    List<AncientTrialBeamPillar> hookedStages;
    /// <summary>
    /// Count of hooked orbs. On the server it rises and resets together with hookedStages; on other
    /// peers it is set from the broadcast byte.
    /// </summary>
    byte hookedIndex = 0;
    /// <summary>
    /// Handle of the running Animate, kept so a newer count can stop it and the beam animation can
    /// wait for it.
    /// </summary>
    Coroutine animateCoroutine = null;
    FMOD.Studio.EventInstance partFilledSoundInstance;
    FMOD.Studio.EventInstance beamSoundInstance;
    FMOD.Studio.EventInstance completeSoundInstance;

    // Methods
    protected override void 
    RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        // CLIENT
        RPC_CLIENT_SET_HOOKED_INDEX = networkObject.RegisterRPC(ClientSetHookedIndex);
        RPC_CLIENT_ON_COMPLETE = networkObject.RegisterRPC(ClientOnComplete);
        RPC_CLIENT_SHOOT_COMPLETE_BEAM = networkObject.RegisterRPC(ClientShootCompleteBeam);
        RPC_CLIENT_CENTER_ON_CORRECT = networkObject.RegisterRPC(ClientOnCenterCorrect);
        RPC_CLIENT_CENTER_ON_WRONG = networkObject.RegisterRPC(ClientOnCenterWrong);
        RPC_CLIENT_PLAY_CHECKING_SOUND = networkObject.RegisterRPC(ClientPlayCheckingSound);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // The beam and part-filled handles are cleared after release elsewhere in this class, so
        // isValid keeps them from being released a second time here.
        if (partFilledSoundInstance.isValid())
        {
            partFilledSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, partFilledSoundInstance);
        }

        if (beamSoundInstance.isValid())
        {
            beamSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, beamSoundInstance);
        }

        if (completeSoundInstance.isValid())
        {
            completeSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, completeSoundInstance);
        }
    }

    public void AddHookedStage(AncientTrialBeamPillar hookedStage)
    {
        // Unity's bool conversion makes a destroyed orb count as missing here.
        if (networkObject == null || !hookedStage)
            return;

        if (!networkObject.IsServer())
            return;

        // The list is created on first use with capacity equal to the stage count, and that
        // capacity is the cap checked below.
        if (hookedStages == null)
            hookedStages = new List<AncientTrialBeamPillar>(stages.Length);

        // hookedIndex counts the orbs added, so with 3 stages a fourth call logs an error and adds
        // nothing.
        if (hookedIndex >= hookedStages.Capacity)
        {
            Debug.LogError("Max hooked already reached!");
            return;
        }

        hookedStages.Add(hookedStage);
        hookedIndex++;
        // Receivers restart Animate through ClientSetHookedIndex; the server's order check runs
        // only at the end of that Animate.
        networkObject.SendRPC(RPC_CLIENT_SET_HOOKED_INDEX, true, RPCRecievers.All, hookedIndex);
    }

    public void ClearHookedStages()
    {
        if (networkObject == null)
            return;

        if (!networkObject.IsServer())
            return;

        // Turn off beam
        foreach (var hookedStage in hookedStages)
        {
            // Orbs destroyed since hooking are Unity-null and are skipped.
            if (hookedStage)
                hookedStage.SetOn(false);
        }

        // Lift off all orbs
        hookedStages.Clear();
        // Broadcasting 0 makes Animate fade every stage down and stop the part-filled sound.
        hookedIndex = 0;
        networkObject.SendRPC(RPC_CLIENT_SET_HOOKED_INDEX, true, RPCRecievers.All, hookedIndex);
    }

    void OnComplete()
    {
        // Open door
        if (System.Guid.TryParse(pillarDoorGUIDStr, out var pillarDoorGUID))
        {
            // The door is found by GUID and must carry an AncientTrialBeamPillarDoor; if any step
            // finds nothing, the door stays as it is.
            var guidComponentManager = UnitySingleton<GUIDComponentManager>.Instance;
            var guidComp = guidComponentManager.GetFirstGUIDComponent(pillarDoorGUID);
            if (guidComp)
            {
                var pillarDoor = guidComp.GetComponent<AncientTrialBeamPillarDoor>();
                if (pillarDoor)
                {
                    pillarDoor.SetOpen(true);
                }
            }
        }
    }
    
    System.Collections.IEnumerator
    ShootCompleteBeamAnimation()
    {
        // Yielding a Coroutine waits until it finishes, so the beam waits for any glow animation
        // still running.
        if (animateCoroutine != null)
            yield return animateCoroutine;

        if (beamRenderer)
        {
            // Asks for the correct cue through ClientOnCenterCorrect, addressed to
            // RPCRecievers.Server.
            networkObject.SendRPC(RPC_CLIENT_CENTER_ON_CORRECT, RPCRecievers.Server);

            // Set from door start
            beamRenderer.positionCount = 2;
            if (beamDoorStartTransform)
            {
                // Both points start at the door start, giving a zero-length beam that BeamGrow
                // then extends.
                beamRenderer.SetPosition(0, beamDoorStartTransform.position);
                beamRenderer.SetPosition(1, beamDoorStartTransform.position);
            }

            // Play sound
            if (!beamSoundInstance.isValid()
                && !string.IsNullOrEmpty(beamSound)
                && beamDoorStartTransform && beamDoorEndTransform)
            {
                beamSoundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, beamSound, 1f);
                // The beam sound is placed halfway between the two door transforms.
                var beamCenterPos = Vector3.Lerp(beamDoorStartTransform.position, beamDoorEndTransform.position, 0.5f);
                beamSoundInstance.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(beamCenterPos));
                beamSoundInstance.start();
            }

            beamRenderer.enabled = true;

            // Elongated beam
            if (beamDoorEndTransform)
            {
                // BeamGrow moves only point 1, so growing toward the end and later back to the
                // start first extends and then retracts the beam, 0.2 s each way.
                yield return BeamGrow(beamDoorEndTransform.position, 0.2f);
            }

            // Call completion rpc during beam persistence
            if (networkObject.IsServer())
            {
                // Only the server sends the completion RPC, while the beam is at full length;
                // ClientOnComplete then opens the door.
                networkObject.SendRPC(RPC_CLIENT_ON_COMPLETE, true, RPCRecievers.All);
            }

            // The beam stays fully extended for 2 seconds before it shrinks.
            yield return new WaitForSeconds(2f);

            // Shrink beam
            if (beamDoorStartTransform)
            {
                yield return BeamGrow(beamDoorStartTransform.position, 0.2f);
            }

            // Stop sound
            if (beamSoundInstance.isValid())
            {
                // triggerCue lets the event move past its sustain point rather than cutting it
                // off; the handle is then released and cleared, so a later beam creates a new
                // instance.
                beamSoundInstance.triggerCue();
                WobblySoundRoomManager.ReleaseInstance(soundRoom, beamSoundInstance);
                beamSoundInstance.clearHandle();
            }

            beamRenderer.enabled = false;
        }
    }

    System.Collections.IEnumerator
    BeamGrow(Vector3 targetPosition, float seconds)
    {
        if (!beamRenderer)
            yield break;

        var now = Time.time;
        var t = 0f;
        // Interpolation starts from the current end point, so the same routine can grow or shrink
        // the beam.
        var currentPos = beamRenderer.GetPosition(1);
        while (t <= 1f)
        {
            yield return null;

            // t is elapsed time over duration: with seconds 0.2, a frame 0.1 s in gives t 0.5, the
            // midpoint. Vector3.Lerp clamps t, so the last pass, taken once t exceeds 1, lands
            // exactly on the target.
            t = (Time.time - now) / seconds;
            var nextPos = Vector3.Lerp(currentPos, targetPosition, t);
            beamRenderer.SetPosition(1, nextPos);
        }
    }

    System.Collections.IEnumerator
    Animate()
    {
        var index = 0;
        var coroutines = new List<Coroutine>();

        // Play part filled sound
        if (hookedIndex > 0)
        {
            if (!partFilledSoundInstance.isValid())
            {
                partFilledSoundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, partFilledSound, 1f);
                partFilledSoundInstance.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(transform.position));
                partFilledSoundInstance.start();
            }
        }
        else if (partFilledSoundInstance.isValid())
        {
            partFilledSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, partFilledSoundInstance);
            partFilledSoundInstance.clearHandle();
        }

        // The checking cue is requested only by the server, and only when every stage holds an
        // orb.
        if (hookedIndex == stages.Length && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_PLAY_CHECKING_SOUND, RPCRecievers.Server);
        }

        // Glow up hooked
        while (index < hookedIndex)
        {
            // With 5 stages and 2 hooked, stages 0 and 1 glow to maxGlow and stages 2 to 4 fade to
            // 0, all over 2 seconds.
            coroutines.Add(StartCoroutine(stages[index].AnimateGlow(maxGlow, 2f)));
            index++;
        }

        // Glow down rest
        while (index < stages.Length)
        {
            coroutines.Add(StartCoroutine(stages[index].AnimateGlow(0f, 2f)));
            index++;
        }

        // Wait for coroutines
        foreach (var coroutine in coroutines)
            yield return coroutine;

        // Null out our animaation
        animateCoroutine = null;

        // If server, check for correct order
        if (networkObject != null && networkObject.IsServer())
        {
            // The order is judged only on the server, only after all glows finish, and only when
            // every stage has an orb; a partial fill does nothing here.
            var correctOrder = hookedStages.Count == stages.Length;

            if (correctOrder)
            {
                // Each orb is compared with the stage at the same index, and the first destroyed
                // orb or type mismatch stops the scan.
                for (var stageIndex = 0; stageIndex < stages.Length; stageIndex++)
                {
                    if (!hookedStages[stageIndex])
                        correctOrder = false; // orb got destroyed...
                    else
                        correctOrder = hookedStages[stageIndex].GetPillarType() == stages[stageIndex].correctType;

                    if (!correctOrder)
                        break;
                }

                if (correctOrder)
                {
                    // PLAY COMPLETION BEAM
                    networkObject.SendRPC(RPC_CLIENT_SHOOT_COMPLETE_BEAM, RPCRecievers.Server);
                }
                else
                {
                    // Wrong order, clear hooks
                    networkObject.SendRPC(RPC_CLIENT_CENTER_ON_WRONG, RPCRecievers.Server);
                    // Clearing broadcasts a count of 0, which restarts Animate and fades every
                    // stage down.
                    ClearHookedStages();
                }
            }
        }
    }

    void
    ClientPlayCheckingSound(HawkNetReader reader, HawkRPCInfo info)
    {
        // Like the other handlers below, this one ignores messages whose sender is not the host.
        if (!info.sender.IsHost)
            return;

        if (!string.IsNullOrEmpty(checkingSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, checkingSound, transform.position);
        }
    }

    void ClientOnCenterWrong(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
            return;

        if (!string.IsNullOrEmpty(wrongSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, wrongSound, transform.position);
        }

        if (hintParticle)
        {
            hintParticle.Play();
        }
    }

    void ClientOnCenterCorrect(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
            return;

        // A still-valid instance is kept, so repeated calls do not stack the correct cue.
        if (!string.IsNullOrEmpty(correctSound) && !completeSoundInstance.isValid())
        {
            completeSoundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, correctSound, 1f);
            completeSoundInstance.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(transform.position));
            completeSoundInstance.start();
        }
    }

    void ClientShootCompleteBeam(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
            return;

        // Runs the beam animation on this peer; it first waits for any Animate still in progress.
        StartCoroutine(ShootCompleteBeamAnimation());
    }
    
    void ClientOnComplete(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
            return;

        OnComplete();
    }

    void ClientSetHookedIndex(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
            return;

        // The byte is the count broadcast by AddHookedStage or ClearHookedStages. Any running
        // Animate is stopped, so only the newest count is animated.
        hookedIndex = reader.ReadByte();
        if (animateCoroutine != null)
            StopCoroutine(animateCoroutine);
        animateCoroutine = StartCoroutine(Animate());
    }
}
