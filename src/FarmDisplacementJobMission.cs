/*
 * Abstract base for jobs played on a farm's ground mesh, found through a serialized GUID string.
 * NetworkStart looks up the farm; if found, it adds a minimap icon shown only to local job
 * players, subscribes to ground percentage updates and reapplies the farm setup, and a server that
 * finds no farm fails the job. FarmSetup_PreJobStart can prepare the ground before the job,
 * waiting for the GUID if needed. Subclasses turn raised or flattened percentages into objective
 * text through UpdatePercentage, which completes the job on the server at 100 percent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

public abstract class FarmDisplacementJobMission : JobMission
{
/////////////////////////////////////////////////////////////////////////////
// Protected
//
	[SerializeField]
	string farmGuid;
	[SerializeField]
	protected MeshGroundTextureOverride textureOverride;
	[SerializeField]
	Sprite farmMinimapIcon;

	System.Guid farmGUIDID;
	protected MeshGroundDisplacement groundDisplacement;
	protected MinimapIcon groundMinimapIcon;

	protected override void Awake () {
		// base
		base.Awake();
		
		// get guid
		farmGUIDID = System.Guid.Parse(farmGuid);
	}

	/// <summary>
	/// Unsubscribes from the ground, drops any pending pre-job callback and removes the added
	/// minimap icon component.
	/// </summary>
	protected override void OnDestroy() {
		// base
		base.OnDestroy();

		// unbind
		if (groundDisplacement) {
			OnFarmUnassigned(groundDisplacement);
		}
		
		if (UnitySingleton<GUIDComponentManager>.InstanceExists) {
			UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(farmGUIDID, FarmSetup_PreJobStart_Assigned);
		}

		if (groundMinimapIcon) {
			GameObject.Destroy(groundMinimapIcon);
		}
	}

	protected override void NetworkStart (HawkNetworkObject networkObject) {
		// base
		base.NetworkStart(networkObject);

		GUIDComponent farmComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(farmGUIDID);
		if (farmComponent) {
			OnFarmAssigned_GUID(farmComponent);
		}
		else {
			if (networkObject.IsServer()) {
				// unable to find a farm for this guid...?
				ServerJobFailed("No farm");
			}
		}
	}

	/// <summary>
	/// Removing before adding leaves a single registration however often this runs before the farm
	/// appears.
	/// </summary>
	public void FarmSetup_PreJobStart () {
		// get guid
		farmGUIDID = System.Guid.Parse(farmGuid);

		// get farm
		GUIDComponent farmComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(farmGUIDID);
		if (farmComponent) {
			FarmSetup_PreJobStart_Assigned(farmComponent);
		}
		else {
			// also listen
			UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(farmGUIDID, FarmSetup_PreJobStart_Assigned);
			UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(farmGUIDID, FarmSetup_PreJobStart_Assigned);
		}
	}

	/// <summary>
	/// A one-shot handler that removes itself and sets up the ground with bOnJob false.
	/// </summary>
	private void FarmSetup_PreJobStart_Assigned (GUIDComponent farmComponent) {

		// remove callback
		UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(farmGUIDID, FarmSetup_PreJobStart_Assigned);

		// assigned
		MeshGroundDisplacement groundDisplacement = farmComponent.GetComponent<MeshGroundDisplacement>();
		if (groundDisplacement) {
			OnFarmSetup(groundDisplacement, false);
		}
	}

	private void OnFarmAssigned_GUID (GUIDComponent guidComponent) {
		// job has assigned
		groundDisplacement = guidComponent.GetComponent<MeshGroundDisplacement>();
		if (groundDisplacement) {
			// bind
			OnFarmAssigned(groundDisplacement);
		}
	}

	/// <summary>
	/// The icon is added once, hidden from everyone, then shown to local players already on the
	/// job; OnClientJobStarted shows it to those who join later.
	/// </summary>
	protected virtual void OnFarmAssigned (MeshGroundDisplacement groundDisplacement) {
		// add minimap
		if (!groundMinimapIcon) {
			groundMinimapIcon = groundDisplacement.gameObject.AddComponent<MinimapIcon>();
			groundMinimapIcon.SetIcon(farmMinimapIcon, MinimapCategory.ActiveJob);
			groundMinimapIcon.HideAll();

			List<PlayerController> localControllers = GetLocalControllersOnJob();
			for (int i = 0; i < localControllers.Count; i++) {
				groundMinimapIcon.Show(localControllers[i]);
			}
		}

		// bind
		groundDisplacement.onMeshGroundPercentageUpdated += OnGroundPercentageUpdated;

		// on-job retouching
		OnFarmSetup(groundDisplacement, true);
	}

	protected virtual void OnFarmUnassigned (MeshGroundDisplacement groundDisplacement) {
		// unbind
		groundDisplacement.onMeshGroundPercentageUpdated -= OnGroundPercentageUpdated;
	}
	
	/// <summary>
	/// Default setup: filled, height 0, no impactors allowed, not bumpy. Subclasses override it to
	/// shape the ground.
	/// </summary>
	protected virtual void OnFarmSetup (MeshGroundDisplacement groundDisplacement, bool bOnJob) {
		ApplyFarm(groundDisplacement, textureOverride, true, 0.0f, MeshGroundAllowed.None, MeshGroundImpactorType.None, false);
	}

	protected abstract void OnGroundPercentageUpdated (float raisedPercent, float flatternedPercent);

	/// <summary>
	/// Appends the percentage when an objective exists, e.g. "Plough" and 45 give "Plough 45 %".
	/// The server completes the job at 100 or more whether or not there is an objective.
	/// </summary>
	protected void UpdatePercentage (string text, int percentage) {
		if (objective != null) {
			text += " " + percentage + " %";
		}

		List<PlayerController> localPlayers;
		if (objective != null) {
			localPlayers = GetLocalControllersOnJob();
			for (int i = 0; i < localPlayers.Count; i++) {
				objective.SetJobObjective(text, localPlayers[i], true);
			}
		}

		if (networkObject != null) {
			if (networkObject.IsServer()) {
				if (percentage >= 100) {
					ServerJobCompleted();
				}
			}
		}
	}

	public void ApplyFarm (MeshGroundDisplacement groundDisplacement, MeshGroundTextureOverride textureOverride, bool bFilled, float meshHeight, MeshGroundAllowed groundAllowed, MeshGroundImpactorType specificAllowed, bool bBumpy, float bumpyNess = 0.49f) {
		if (groundDisplacement) {
			groundDisplacement.SetMeshHeight(meshHeight);
			groundDisplacement.SetAllowed(groundAllowed);
			groundDisplacement.SetSpecificAllowed(specificAllowed);
			groundDisplacement.SetBumpy(bBumpy, bumpyNess, true);
			groundDisplacement.SetTextures(textureOverride);
			groundDisplacement.Fill(bFilled);
		}
	}

	protected override void OnClientJobStarted(PlayerController controller, ulong jobStartedTimeStep) {
		// base
		base.OnClientJobStarted(controller, jobStartedTimeStep);

		if (groundMinimapIcon) {
			groundMinimapIcon.Show(controller);
		}
	}

	
	public override IHawkMessage GetJobInformationMessage()
	{
		return null;
	}
}
