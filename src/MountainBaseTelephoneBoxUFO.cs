/*
 * Turns a telephone box into a terminal that stays locked for the local player until a chosen
 * world mission is completed. At network start it parses the mission GUID, adds an interaction
 * gate and registers for that mission's start with WorldMissionManager. It then catches up on a
 * mission that is already active or already completed. Starting the mission sets the box to not
 * completed. Completing it starts a positioned sound, swaps the display material and shows the
 * listed objects. OnDestroy unhooks both callbacks and stops the sound.
 */
using UnityEngine;
using HawkNetworking;

public class MountainBaseTelephoneBoxUFO : TelephoneBox
{
    [SerializeField]
    [FMODUnity.EventRef]
    private string sound = "event:/Objects/MountainBase/Objects_MountainBase_UFO_Terminal";

    [SerializeField]
    [WorldMission]
    private string completedMissionStr;

    [SerializeField]
    private MeshRenderer displayRenderer;
    [SerializeField]
    private int displayMaterialIndex;
    [SerializeField]
    private Material completedDisplayMaterial;
    [SerializeField]
    private Material uncompletedDisplayMaterial;

    [SerializeField]
    private GameObject[] showWhenCompleted;

    /// <summary>
    /// Parsed from completedMissionStr at network start; it is the key for every
    /// WorldMissionManager call here.
    /// </summary>
    private System.Guid missionGUID;
    /// <summary>
    /// Set when the mission starts, so OnDestroy can unsubscribe from its completion event.
    /// </summary>
    private WorldMission worldMission;
    /// <summary>
    /// Read by IsAllowedToInteract and updated on every SetMissionCompleted call.
    /// </summary>
    private bool bCompleted;

    private FMOD.Studio.EventInstance eventInstance;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        System.Guid.TryParse(completedMissionStr, out missionGUID);

        actionInteract.isAllowedToInteract.AddCallback(IsAllowedToInteract);

        //Setup completed mission
        if (UnitySingleton<WorldMissionManager>.Instance)
        {
            UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(missionGUID, OnMissionStarted);

            // The start callback only fires for starts that happen after registration, so a
            // mission that is already active is handled here by hand.
            WorldMission mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGUID);
            if (mission)
            {
                OnMissionStarted(mission);
            }

            // This runs after the active-mission check, which resets the box to not completed, so
            // an already finished mission still ends in the completed state.
            if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGUID))
            {
                SetMissionCompleted(true);
            }
        }
    }

    protected override void OnDestroy()
	{
        base.OnDestroy();

		if (worldMission)
		{
            worldMission.onMissionCompleted -= OnMissionCompleted;
		}

        if (UnitySingleton<WorldMissionManager>.InstanceExists)
		{
            UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(missionGUID, OnMissionStarted);
        }

        if (eventInstance.isValid())
        {
            // On destroy the sound is cut off at once, while a reset in SetMissionCompleted lets
            // it fade out.
            eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            eventInstance.release();
        }
    }

    private void OnMissionStarted(WorldMission worldMission)
	{
        this.worldMission = worldMission;
        // Subscribes again on each start event.
        worldMission.onMissionCompleted += OnMissionCompleted;

        SetMissionCompleted(false);
    }

    private void OnMissionCompleted(WorldMission worldMission, bool bPreviouslyCompleted)
	{
        SetMissionCompleted(true);
    }

    private void SetMissionCompleted(bool bCompleted)
	{
        this.bCompleted = bCompleted;

        //Set Display Materials
        if (bCompleted)
		{
            //start sound when its completed
            if (eventInstance.isValid() == false && string.IsNullOrEmpty(sound) == false)
			{
                eventInstance = FMODUnity.RuntimeManager.CreateInstance(sound);
                eventInstance.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(transform.position));
                eventInstance.start();
            }
		}
		else
		{
            if (eventInstance.isValid())
            {
                eventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                eventInstance.release();
                // Clearing the handle makes isValid false, so a later completion creates a new
                // instance.
                eventInstance.clearHandle();
            }
        }

        if (displayRenderer)
		{
            // Renderer.materials returns a copy of the array, so the slot is changed in the copy
            // and the whole array is written back below.
            Material[] materials = displayRenderer.materials;

            if (bCompleted)
			{
                materials[displayMaterialIndex] = completedDisplayMaterial;
            }
			else
			{
                materials[displayMaterialIndex] = uncompletedDisplayMaterial;
            }

            displayRenderer.materials = materials;
        }

        if (showWhenCompleted != null)
		{
            for (int i = 0; i < showWhenCompleted.Length; i++)
            {
                showWhenCompleted[i].SetActive(bCompleted);
            }
        }
    }

    /// <summary>
    /// Only the local player is gated, so each player's own machine decides; checks for remote
    /// players always pass.
    /// </summary>
    private bool IsAllowedToInteract(PlayerController playerController)
    {
        //only allow interaction when completed the mission
        return playerController.IsLocal() == false || bCompleted;
    }
}
