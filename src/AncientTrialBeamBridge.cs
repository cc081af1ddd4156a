/*
 * Drives a bridge made of four beams. ActivateBeam fires one animator trigger per beam, and the
 * public AnimationEvent_StartSound and AnimationEvent_StopSound methods manage one looping FMOD
 * instance per beam. Update writes the four beam positions and a box size into the bridge
 * renderer's material every frame. Sound instances are kept in a list keyed by beam type, so each
 * beam has at most one live instance, and OnDestroy can stop and release whatever is still
 * playing. ExecuteAlways makes the shader update run in the editor as well as in play mode.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using FMODUnity;
using FMOD.Studio;

[ExecuteAlways]
[ExecuteInEditMode]
public class AncientTrialBeamBridge : HawkNetworkBehaviour
{
    [SerializeField]
    private Transform beamTransform_01;

    [SerializeField]
    private Transform beamTransform_02;

    [SerializeField]
    private Transform beamTransform_03;

    [SerializeField]
    private Transform beamTransform_04;

    [SerializeField]
    private Vector3 beamSize;

    [SerializeField]
    private Renderer bridgeRenderer;

    [SerializeField]
    private Animator animator;

    [SerializeField, EventRef]
    private string beamSound = "event:/Objects/TrialsMission/Objects_Trial2_MagicPath";

    [SerializeField]
    private SoundRoomData soundRoom;

    private MaterialPropertyBlock propertyBlock;
    /// <summary>
    /// Holds one entry per beam whose sound has started. FindIndex on the key blocks duplicate
    /// starts and finds the instance to stop.
    /// </summary>
    private List<KeyValuePair<AncientTrialBridgeBeamType, EventInstance>> beamSoundInstances = new List<KeyValuePair<AncientTrialBridgeBeamType, EventInstance>>();

    protected override void Awake()
    {
        base.Awake();
    }
    
    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Every remaining instance is cut off without a fade and handed back to the sound room
        // manager, so none outlive the bridge.
        for (int i = 0; i < beamSoundInstances.Count; i++)
        {
            beamSoundInstances[i].Value.stop(STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, beamSoundInstances[i].Value);
        }
    }

    private void Update()
    {
        UpdateBeamShader();
    }

    public void AnimationEvent_StartSound(AncientTrialBridgeBeamType beamType)
    {
        // A beam that already has a tracked instance is ignored, so repeated start events never
        // stack sounds for the same beam.
        if (beamSoundInstances.FindIndex(x => x.Key == beamType) != -1)
        {
            return;
        }
        Transform beamTransform = null;
        switch (beamType)
        {
            case AncientTrialBridgeBeamType.Beam_01:
                beamTransform = beamTransform_01;
                break;
            case AncientTrialBridgeBeamType.Beam_02:
                beamTransform = beamTransform_02;
                break;
            case AncientTrialBridgeBeamType.Beam_03:
                beamTransform = beamTransform_03;
                break;
            case AncientTrialBridgeBeamType.Beam_04:
                beamTransform = beamTransform_04;
                break;
        }
        // If a beam type has no assigned transform, or falls outside the four cases, beamTransform
        // stays null and no sound is created.
        if (beamTransform)
        {
            EventInstance eventInstance = WobblySoundRoomManager.CreateInstance(soundRoom, beamSound);
            // Attaching the instance to the beam's transform makes the sound follow that beam as
            // it moves.
            RuntimeManager.AttachInstanceToGameObject(eventInstance, beamTransform);
            eventInstance.start();
            beamSoundInstances.Add(new KeyValuePair<AncientTrialBridgeBeamType, EventInstance>(beamType, eventInstance));
        }
    }

    public void AnimationEvent_StopSound(AncientTrialBridgeBeamType beamType)
    {
        int index = beamSoundInstances.FindIndex(x => x.Key == beamType);
        if (index == -1)
        {
            return;
        }
        EventInstance beamSoundInstance = beamSoundInstances[index].Value;
        // ALLOWFADEOUT lets the event play its fade. The instance is then released and its entry
        // removed, so the same beam can start a new sound later.
        if (beamSoundInstance.isValid())
        {
            beamSoundInstance.stop(STOP_MODE.ALLOWFADEOUT);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, beamSoundInstance);
            beamSoundInstances.RemoveAt(index);
        }
    }

    public void ActivateBeam(AncientTrialBridgeBeamType beamType)
    {
        if (animator)
        {
            // Each beam type maps to its own animator trigger. Without an animator, or for any
            // other type, nothing happens.
            switch (beamType)
            {
                case AncientTrialBridgeBeamType.Beam_01:
                    animator.SetTrigger("tBeam01");
                    break;
                case AncientTrialBridgeBeamType.Beam_02:
                    animator.SetTrigger("tBeam02");
                    break;
                case AncientTrialBridgeBeamType.Beam_03:
                    animator.SetTrigger("tBeam03");
                    break;
                case AncientTrialBridgeBeamType.Beam_04:
                    animator.SetTrigger("tBeam04");
                    break;
            }
        }
    }

    /// <summary>
    /// Property IDs are resolved once for the class instead of by name on every frame.
    /// </summary>
    private static int Shader_PropertyID_BeamBoxSize = Shader.PropertyToID("_BeamBoxSize");
    private static int Shader_PropertyID_BeamPos_01 = Shader.PropertyToID("_BeamPos_01");
    private static int Shader_PropertyID_BeamPos_02 = Shader.PropertyToID("_BeamPos_02");
    private static int Shader_PropertyID_BeamPos_03 = Shader.PropertyToID("_BeamPos_03");
    private static int Shader_PropertyID_BeamPos_04 = Shader.PropertyToID("_BeamPos_04");
    private void UpdateBeamShader()
    {
        // The block is created on the first call and reused on every later frame, so no block is
        // allocated per frame.
        if (propertyBlock == null)
        {
            propertyBlock = new MaterialPropertyBlock();
        }
        // A position is written only when its transform is assigned. An unassigned beam leaves
        // that property at whatever the block already held.
        if (beamTransform_01)
        {
            propertyBlock.SetVector(Shader_PropertyID_BeamPos_01, beamTransform_01.position);
        }
        if (beamTransform_02)
        {
            propertyBlock.SetVector(Shader_PropertyID_BeamPos_02, beamTransform_02.position);
        }
        if (beamTransform_03)
        {
            propertyBlock.SetVector(Shader_PropertyID_BeamPos_03, beamTransform_03.position);
        }
        if (beamTransform_04)
        {
            propertyBlock.SetVector(Shader_PropertyID_BeamPos_04, beamTransform_04.position);
        }
        propertyBlock.SetVector(Shader_PropertyID_BeamBoxSize, beamSize);
        if (bridgeRenderer)
        {
            // A property block sets these values on this renderer only and leaves the shared
            // material unchanged for other renderers that use it.
            bridgeRenderer.SetPropertyBlock(propertyBlock);
        }
    }
}
