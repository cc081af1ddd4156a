/*
 * Runs the engine-out cutscene as a coroutine. It focuses the camera, and the server spawns the
 * engine prefab as kinematic at the start point. After the rest of the camera's duration, the
 * server turns the conveyor on and moves the engine to the end point over distance divided by belt
 * speed, then hands it back to physics. Clients only wait the same time. On network start it also
 * tracks the basement mission by GUID, whether the mission is already active or starts later.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent]
public class JellyManBasementEngineOutConveyorSystem : HawkNetworkBehaviour
{
	[SerializeField]
	private AssetReference engineDynamicPrefab;

	[SerializeField]
	private CameraFocusTransition cameraFocus;

	[SerializeField]
	private ConveyorBeltPlatform conveyorBelt;

	[SerializeField]
	private Transform startTransform;

	[SerializeField]
	private Transform endTransform;

	[SerializeField]
	[WorldMission]
	private string jellyBasementMissionGUIDStr;

	/// <summary>
	/// Parsed in NetworkStart. It stays default if parsing fails and is then still used in
	/// OnDestroy.
	/// </summary>
	private System.Guid jellyBasementMissionGUID;

	private WorldMissionWobblyIslandJellyManBasement mission;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		if (System.Guid.TryParse(jellyBasementMissionGUIDStr, out jellyBasementMissionGUID))
		{
			WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(jellyBasementMissionGUID);
			if (activeMission)
			{
				OnMissionStarted(activeMission);
			}
			// Registered even when the mission is already active, so OnMissionStarted is called
			// for both an existing and a later start.
			UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(jellyBasementMissionGUID, OnMissionStarted);
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		// Removes the callback only while the manager instance still exists.
		if (UnitySingleton<WorldMissionManager>.InstanceExists)
		{
			UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(jellyBasementMissionGUID, OnMissionStarted);
		}
		UnhookMissionCallbacks();
	}

	private void OnMissionStarted(WorldMission worldMission)
	{
		mission = worldMission as WorldMissionWobblyIslandJellyManBasement;
		HookMissionCallbacks();
	}

	private void HookMissionCallbacks()
	{
		if (mission)
		{
		}
	}

	private void UnhookMissionCallbacks()
	{
		if (mission)
		{
		}
	}

	public IEnumerator Cutscene(List<PlayerController> controllers)
	{
		if (cameraFocus)
		{
			yield return cameraFocus.SetToCamera(controllers, bImmediate: false);
		}
		// Taken before spawning so spawn time counts toward the camera duration: a 3-second focus
		// with a 1-second spawn leaves a 2-second wait.
		float startTime = Time.time;
		Rigidbody engineRigidbody = null;
		if (networkObject.IsServer())
		{
			NetworkPrefab.SpawnNetworkPrefab(engineDynamicPrefab, delegate(HawkNetworkBehaviour x)
			{
				engineRigidbody = x.GetComponent<Rigidbody>();
				engineRigidbody.isKinematic = true;
				// Moves the spawned engine into this object's scene.
				SceneManager.MoveGameObjectToScene(x.gameObject, base.gameObject.scene);
			}, startTransform.position, startTransform.rotation, null, false, true, false);
			// The server waits until the spawn callback has set engineRigidbody.
			yield return new WaitUntil(() => engineRigidbody);
		}
		if (cameraFocus)
		{
			yield return new WaitForSeconds(cameraFocus.GetDuration() - (Time.time - startTime));
		}
		if (networkObject.IsServer() && conveyorBelt)
		{
			conveyorBelt.SetIsOn(bOn: true);
		}
		float distance = (startTransform.position - endTransform.position).magnitude;
		// Abs keeps the time positive for a reversed belt: 6 units at speed -2 gives 3 seconds.
		float timeTillArrival = Mathf.Abs(distance / conveyorBelt.GetSpeed());
		if (networkObject.IsServer())
		{
			float alpha = 0f;
			startTime = Time.fixedTime;
			WaitForFixedUpdate waitForFixedUpdate = new WaitForFixedUpdate();
			while (alpha <= 1f)
			{
				yield return waitForFixedUpdate;
				// alpha passes 1 on the last step, and Vector3.Lerp clamps it, so the engine ends
				// exactly on endTransform.
				alpha = (Time.fixedTime - startTime) / timeTillArrival;
				if (engineRigidbody)
				{
					engineRigidbody.MovePosition(Vector3.Lerp(startTransform.position, endTransform.position, alpha));
				}
			}
			if (engineRigidbody)
			{
				// Hands the engine back to physics once it arrives.
				engineRigidbody.isKinematic = false;
			}
		}
		else
		{
			// Clients wait the same travel time so every machine reaches the belt-off and the
			// final pause together.
			yield return new WaitForSeconds(timeTillArrival);
		}
		if (networkObject.IsServer() && conveyorBelt)
		{
			conveyorBelt.SetIsOn(bOn: false);
		}
		yield return new WaitForSeconds(1f);
	}
}
