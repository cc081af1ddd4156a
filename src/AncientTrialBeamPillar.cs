/*
 * Turns a pillar's light beam on and off across the network and animates the change. A hat
 * interactor on the same object activates the pillar on the server. SetOn applies the change
 * locally and broadcasts it, and each receiving client replays it through SetOn_Internal. Turning
 * on fades the emissive glow up, grows a line-renderer beam from beamStart to beamEnd with a
 * moving 3D sound, and then registers the pillar with its main pillar. Turning off runs these
 * steps in reverse. The main pillar is found through a GUID string, either at NetworkStart or
 * later through the GUID manager's assigned callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(AncientTrialHatInteractor))]
public class AncientTrialBeamPillar : HawkNetworkBehaviour
{
    private static int Shader_PropertyID_EmissiveStrength = Shader.PropertyToID("_EmissiveStrength");

    [SerializeField]
    private int glowMaterialIndex = 1;

    [SerializeField]
    private float maxGlowAmount = 4f;

    [SerializeField, EventRef]
    private string soundOnOneShotSound = "event:/Objects/TrialsMission/Objects_Trials_Obelisk_LightUp";

    [SerializeField, EventRef]
    private string soundOffOneShotSound;

    [SerializeField, EventRef]
    private string beamSound = "event:/Objects/TrialsMission/Objects_Trial1_LightBeam";

    [SerializeField]
    private string pillarMainGUIDStr;

    [SerializeField]
    private AncientTrialBeamPillarType pillarType;

    [SerializeField]
    private Transform beamStart;

    [SerializeField]
    private Transform beamEnd;

    [SerializeField]
    private LineRenderer beamRenderer;

    [SerializeField]
    private MeshRenderer pillarRenderer;

    [SerializeField]
    private SoundRoomData soundRoom;

    private byte RPC_CLIENT_SET_ON;
    /// <summary>
    /// Holds the last applied state. SetOn compares against it to ignore repeats, and
    /// IsAllowedToBeActivated reads it.
    /// </summary>
    private bool bOn;
    private MaterialPropertyBlock propertyBlock;
    /// <summary>
    /// Keeps the running on/off sequence so that a new request can stop it before starting the
    /// opposite one.
    /// </summary>
    private Coroutine animatedCoroutine;
    private Guid pillarMainGUID;
    private AncientTrialBeamPillarMain pillarMain;
    /// <summary>
    /// Holds the looping beam sound. GrowBeam_Animated creates it when no valid instance exists and
    /// clears it after the beam retracts.
    /// </summary>
    private EventInstance beamSoundInstance;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // The block is created here because Glow_Animated and SetGlow use it without a null check.
        propertyBlock = new MaterialPropertyBlock();

        AncientTrialHatInteractor hatInteractor = GetComponent<AncientTrialHatInteractor>();
        if (hatInteractor)
        {
            hatInteractor.onServerActivated += OnServerActivated;
            hatInteractor.isAllowedToActivate.AddCallback(IsAllowedToBeActivated);
        }

        if (beamRenderer)
        {
            // The beam starts hidden, with both ends at beamStart. This zero-length line is what
            // GrowBeam_Animated extends.
            beamRenderer.enabled = false;
            beamRenderer.positionCount = 2;

            if (beamStart)
            {
                beamRenderer.SetPosition(0, beamStart.position);
                beamRenderer.SetPosition(1, beamStart.position);
            }
        }

        // If the string does not parse, pillarMain is never linked, and IsAllowedToBeActivated
        // then always returns false.
        if (Guid.TryParse(pillarMainGUIDStr, out pillarMainGUID))
        {
            // Links a component already registered under this GUID, and also subscribes so that a
            // component assigned later still gets linked.
            GUIDComponent component = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(pillarMainGUID);
            if (component)
            {
                OnPillarMainAssigned(component);
            }
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(pillarMainGUID, OnPillarMainAssigned);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(pillarMainGUID, OnPillarMainAssigned);
        }

        if (beamSoundInstance.isValid())
        {
            beamSoundInstance.stop(STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, beamSoundInstance);
        }
    }

    private void OnPillarMainAssigned(GUIDComponent component)
    {
        pillarMain = component.GetComponent<AncientTrialBeamPillarMain>();
    }

    private void OnServerActivated(AncientTrialHatInteractor interactor)
    {
        SetOn(true);
    }

    private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only state sent by the host is applied.
        if (!info.sender.IsHost)
        {
            return;
        }
        bool bOn = reader.ReadBoolean();
        SetOn_Internal(bOn);
    }

    private IEnumerator SetOn_Animated(bool bOn)
    {
        if (bOn)
        {
            if (!string.IsNullOrEmpty(soundOnOneShotSound))
            {
                WobblySoundRoomManager.PlayOneShot(soundRoom, soundOnOneShotSound, transform.position);
            }
            // On: the glow reaches full strength over 1 second, then the beam grows over 0.2
            // seconds, and only after that is the pillar reported to the main pillar.
            yield return Glow_Animated(maxGlowAmount, 1f);
            if (beamRenderer)
            {
                beamRenderer.enabled = true;
                yield return GrowBeam_Animated(beamEnd, 0.2f, false);
            }
            if (pillarMain)
            {
                pillarMain.AddHookedStage(this);
            }
        }
        else
        {
            if (!string.IsNullOrEmpty(soundOffOneShotSound))
            {
                WobblySoundRoomManager.PlayOneShot(soundRoom, soundOffOneShotSound, transform.position);
            }
            if (beamRenderer)
            {
                // Off: the beam retracts first and its sound is stopped, then the beam is hidden
                // and the glow fades to zero.
                yield return GrowBeam_Animated(beamStart, 0.2f, true);
                beamRenderer.enabled = false;
            }
            yield return Glow_Animated(0f, 1f);
        }
    }

    private IEnumerator GrowBeam_Animated(Transform endPosition, float seconds, bool bStopSound)
    {
        if (!beamRenderer)
        {
            yield break;
        }

        // A new instance is made only when none is valid, so growing again while the sound plays
        // reuses it. A new instance starts at the beam's origin.
        if (!beamSoundInstance.isValid() && !string.IsNullOrEmpty(beamSound))
        {
            beamSoundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, beamSound);
            beamSoundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(beamRenderer.GetPosition(0)));
            beamSoundInstance.start();
        }

        // The animation starts from the end's current position, so an interrupted grow or retract
        // carries on smoothly from wherever it stopped.
        Vector3 currentEndPos = beamRenderer.GetPosition(1);
        float time = Time.time;
        float lerpTime = 0f;
        // lerpTime is elapsed time divided by the duration. With seconds 0.2, a frame at 0.1 s
        // gives 0.5 and puts the end halfway. The loop ends on the first frame past 1, where
        // Vector3.Lerp clamps the end exactly onto the target.
        while (lerpTime <= 1f)
        {
            yield return null;
            lerpTime = (Time.time - time) / seconds;
            if (endPosition)
            {
                Vector3 lerp = Vector3.Lerp(currentEndPos, endPosition.position, lerpTime);
                beamRenderer.SetPosition(1, lerp);
                Vector3 middlePos = Vector3.Lerp(lerp, beamRenderer.GetPosition(0), 0.5f);
                // The sound sits at the beam's midpoint, so it tracks the beam as it lengthens or
                // shortens.
                beamSoundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(middlePos));
            }
        }
        if (bStopSound)
        {
            // triggerCue lets the event move past its sustain point. The handle is then released
            // and cleared, so isValid turns false and the next grow creates a fresh instance.
            beamSoundInstance.triggerCue();
            WobblySoundRoomManager.ReleaseInstance(soundRoom, beamSoundInstance);
            beamSoundInstance.clearHandle();
        }
    }

    private IEnumerator Glow_Animated(float targetGlow, float seconds)
    {
        // The fade starts from the glow currently stored in the block, so a reversed fade
        // continues from the interrupted value. For example, fading from 0 to 4 over 1 second
        // gives 1 at 0.25 s.
        float currentGlow = propertyBlock.GetFloat(Shader_PropertyID_EmissiveStrength);
        float time = Time.time;
        float lerpTime = 0f;
        while (lerpTime <= 1f)
        {
            yield return null;
            lerpTime = (Time.time - time) / seconds;
            float actualLerp = Mathf.Lerp(currentGlow, targetGlow, lerpTime);
            SetGlow(actualLerp);
        }
    }

    public AncientTrialBeamPillarType GetPillarType()
    {
        return pillarType;
    }

    public void SetOn(bool bOn)
    {
        // A request that matches the current state is ignored, and only the server goes on to
        // apply a change.
        if (this.bOn == bOn)
        {
            return;
        }

        if (networkObject == null)
        {
            return;
        }

        if (!networkObject.IsServer())
        {
            return;
        }

        // The server applies the change itself, then sends the new state to all receivers.
        SetOn_Internal(bOn);

        networkObject.SendRPC(RPC_CLIENT_SET_ON, true, RPCRecievers.All, bOn);
    }

    private void SetOn_Internal(bool bOn)
    {
        this.bOn = bOn;

        // The running sequence is stopped first so that the on and off animations do not both
        // drive the glow and the beam.
        if (animatedCoroutine != null)
        {
            StopCoroutine(animatedCoroutine);
        }

        animatedCoroutine = StartCoroutine(SetOn_Animated(bOn));
    }

    private void SetGlow(float glow)
    {
        propertyBlock.SetFloat(Shader_PropertyID_EmissiveStrength, glow);

        if (pillarRenderer)
        {
            // The glow reaches only the material at glowMaterialIndex on the pillar renderer.
            pillarRenderer.SetPropertyBlock(propertyBlock, glowMaterialIndex);
        }
    }

    private bool IsAllowedToBeActivated(AncientTrialHatInteractor interactor)
    {
        // Activation is refused while the pillar is already on, or while no main pillar is linked.
        return !bOn && pillarMain;
    }
}
