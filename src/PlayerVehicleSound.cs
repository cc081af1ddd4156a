using FMOD.Studio;
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(OcclusionComponent)), DisallowMultipleComponent]
public abstract class PlayerVehicleSound : HawkNetworkSubBehaviour
{
    private const string Parameter_Occlusion = "Occlusion";
    private const string Parameter_InTunnel = "InTunnel";

    protected PlayerVehicle playerVehicle;
    protected PlayerVehicleMovement playerVehicleMovement;
    protected TunnelComponent tunnelComponent;
    protected OcclusionComponent occlusionComponent;
    protected Rigidbody rigidbody;
    protected WorldDynamicObject worldDynamicObject;

    private VehicleWaterEnterExitSound playWaterImpactOn = VehicleWaterEnterExitSound.Both;
    private List<EventInstance> occlusionEvents = new List<EventInstance>();
    private List<EventInstance> tunnelEvents = new List<EventInstance>();

    bool bIsBoat;

    float splashingInitTime = 0.0f;
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        splashingInitTime = Time.time;
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        rigidbody = GetComponent<Rigidbody>();
        playerVehicle = GetComponent<PlayerVehicle>();
        playerVehicleMovement = GetComponent<PlayerVehicleMovement>();
        worldDynamicObject = GetComponent<WorldDynamicObject>();
        if (!tunnelComponent)
        {
            tunnelComponent = GetComponentInChildren<TunnelComponent>();
        }
        if (!occlusionComponent)
        {
            occlusionComponent = GetComponent<OcclusionComponent>();
        }

        if (tunnelComponent)
        {
            tunnelComponent.onEnterTunnel.AddCallback(OnEnteredTunnel);
            tunnelComponent.onExitTunnel.AddCallback(OnExitedTunnel);
        }
        occlusionComponent.onOcclusionUpdated += OnOcclusionUpdated;

        if (playerVehicle)
        {
            playerVehicle.onVehicleEnabledChanged += OnVehicleEnabledChanged;
            playerVehicle.onOptimizationChanged += OnOptimizationChanged;
            OnVehicleEnabledChanged(playerVehicle.IsVehicleEnabled());
        }
        if (playerVehicleMovement)
        {
            playerVehicleMovement.onEnteredWater += OnEnteredWater;
            playerVehicleMovement.onExitedWater += OnExitedWater;
        }
    }

    void OnOptimizationChanged(bool bOptimized)
    {
        splashingInitTime = Time.time;
    }

    void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        this.occlusionComponent.enabled = bVehicleEnabled;
    }

    #region Audio
    public void PlayOneShot(string eventName, bool bOcclusion = true, bool bTunnel = true, System.Action<EventInstance> onCreated = null)
    {
        //sceneObject always tick moving in and moving out
        if (networkObject != null && networkObject.IsSceneNetworkObject() && worldDynamicObject && worldDynamicObject.IsMoveSceneOnChunkChanged())
        {
            return;
        }

        var eventInstance = FMODUnity.RuntimeManager.CreateInstance(eventName);
        if (eventInstance.isValid())
        {
            if (bOcclusion && occlusionComponent)
            {
                eventInstance.setParameterByName(Parameter_Occlusion, (byte)occlusionComponent.GetOcclusionType(), false);
            }
            if (bTunnel && tunnelComponent && tunnelComponent.IsUseReverb())
            {
                eventInstance.setParameterByName(Parameter_InTunnel, System.Convert.ToInt32(tunnelComponent.IsInTunnel()), false);
            }
            FMODUnity.RuntimeManager.AttachInstanceToGameObject(eventInstance, transform, rigidbody);
            onCreated?.Invoke(eventInstance);
            eventInstance.start();
            eventInstance.release();
        }
    }

    /// <summary>
    /// Create event audio instance. Return a event instance. Remember to release it. Not destroy gameObject after destroying
    /// </summary>
    /// <param name="bAttached"> If true, event instance will be destroyed after destroying game object</param>
    /// <returns></returns>
    public EventInstance CreateAudioEvent(string eventName, bool bAttached = true, bool bOcclusion = true, bool bTunnel = true)
    {
        return CreateAudioEvent(FMODUnity.RuntimeManager.PathToGUID(eventName), bAttached, bOcclusion, bTunnel);
    }

    public EventInstance CreateAudioEvent(System.Guid eventGUID, bool bAttached, bool bOcclusion, bool bTunnel)
    {
        //sceneObject always tick moving in and moving out
        if (networkObject != null && networkObject.IsSceneNetworkObject() && worldDynamicObject && worldDynamicObject.IsMoveSceneOnChunkChanged())
        {
            return default;
        }

        EventInstance eventInstance = FMODUnity.RuntimeManager.CreateInstance(eventGUID);
        if (eventInstance.isValid())
        {
            if (!tunnelComponent)
            {
                tunnelComponent = GetComponentInChildren<TunnelComponent>();
            }
            if (!occlusionComponent)
            {
                occlusionComponent = GetComponent<OcclusionComponent>();
            }
            if (bOcclusion && occlusionComponent)
            {
                occlusionEvents.Add(eventInstance);
                eventInstance.setParameterByName(Parameter_Occlusion, (byte)occlusionComponent.GetOcclusionType(), false);
            }

            if (bTunnel && tunnelComponent)
            {
                eventInstance.setParameterByName(Parameter_InTunnel, System.Convert.ToInt32(tunnelComponent.IsInTunnel() && tunnelComponent.IsUseReverb()), false);
                tunnelEvents.Add(eventInstance);
            }

            if (bAttached)
            {
                FMODUnity.RuntimeManager.AttachInstanceToGameObject(eventInstance, transform, rigidbody);
            }
        }
        return eventInstance;
    }

    public void DestroyAudioEvent_Stop(EventInstance eventInstance, FMOD.Studio.STOP_MODE stopMode = FMOD.Studio.STOP_MODE.ALLOWFADEOUT)
    {
        if (!eventInstance.isValid())
        {
            return;
        }
        eventInstance.stop(stopMode);
        DestroyAudioEvent(eventInstance);
    }

    public void DestroyAudioEvent_TriggerCue(EventInstance eventInstance)
    {
        if (!eventInstance.isValid())
        {
            return;
        }
        eventInstance.triggerCue();
        DestroyAudioEvent(eventInstance);
    }

    public void DestroyAudioEvent(EventInstance eventInstance)
    {
        if (!eventInstance.isValid())
        {
            return;
        }
        eventInstance.release();
        occlusionEvents.Remove(eventInstance);
        tunnelEvents.Remove(eventInstance);
    }
    #endregion

    protected virtual void OnEnteredWater(Water water)
    {
        if (Time.time - splashingInitTime >= 0.5f)
        {
            if (playWaterImpactOn == VehicleWaterEnterExitSound.Both || playWaterImpactOn == VehicleWaterEnterExitSound.Enter)
            {
                water.PlaySplash(this.transform.position, rigidbody.velocity.magnitude, bIsBoat);
            }
        }
    }

    protected virtual void OnExitedWater(Water water)
    {
        if (Time.time - splashingInitTime >= 0.5f)
        {
            if (playWaterImpactOn == VehicleWaterEnterExitSound.Both || playWaterImpactOn == VehicleWaterEnterExitSound.Exit)
            {
                water.PlaySplash(this.transform.position, rigidbody.velocity.magnitude, bIsBoat);
            }
        }
    }

    protected virtual void OnEnteredTunnel()
    {
        for(int i = 0; i < tunnelEvents.Count; ++i)
        {
            tunnelEvents[i].setParameterByName(Parameter_InTunnel, System.Convert.ToSingle(tunnelComponent.IsUseReverb()), false);
        }
    }

    protected virtual void OnExitedTunnel()
    {
        for (int i = 0; i < tunnelEvents.Count; ++i)
        {
            tunnelEvents[i].setParameterByName(Parameter_InTunnel, 0.0f, false);
        }
    }

    protected virtual void OnOcclusionUpdated(OcclusionType occlusion)
    {
        foreach (var eventInstance in occlusionEvents)
        {
            eventInstance.setParameterByName(Parameter_Occlusion, (byte)occlusion, false);
        }
    }

    public void SetIsBoat(bool bIsBoat)
    {
        this.bIsBoat = bIsBoat;
    }

    public void SetVehicleWaterImpactOn(VehicleWaterEnterExitSound playWaterImpactOn)
    {
        this.playWaterImpactOn = playWaterImpactOn;
    }

#if UNITY_EDITOR
    public virtual void OnConvert(Transform originalRoot, Transform copyRoot)
    {

    }
#endif
}
