/*
 * When something enters the trigger, the server picks good or bad with equal odds and tells all
 * peers to show it. It then waits two seconds and tells them to go back to normal.
 * detectionCoroutine lets only one cycle run at a time. ClientSetState runs on every peer,
 * including the server: it swaps one material slot, switches the two lights, and plays the
 * matching sound for good or bad.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

public class MetalDetectorFrame : HawkNetworkBehaviour
{
	[SerializeField]
	private MeshRenderer meshRenderer;
	[SerializeField]
	private int materialIndex;
	[SerializeField]
	private Material defaultMaterial;
	[SerializeField]
	private Material goodMaterial;
	[SerializeField]
	private Material badMaterial;

	[SerializeField]
	private GameObject badLightObject;
	[SerializeField]
	private GameObject goodLightObject;

	[SerializeField]
	private ColliderTriggerEvent detectionEvent;

	[SerializeField]
	[FMODUnity.EventRef]
	private string goodSound = "event:/Objects/MountainBase/Objects_MountainBase_MetalDetector_Green";

	[SerializeField]
	[FMODUnity.EventRef]
	private string badSound = "event:/Objects/MountainBase/Objects_MountainBase_MetalDetector_Red";

	[SerializeField]
	private SoundRoom soundRoom;

	/// <summary>
	/// Non-null while a cycle is running; cleared at the end of DetectionSystem.
	/// </summary>
	private Coroutine detectionCoroutine;

	private byte RPC_CLIENT_SET_STATE;

	/// <summary>
	/// One cached two-second wait, reused by every cycle.
	/// </summary>
	private WaitForSeconds seconds = new WaitForSeconds(2);

	/// <summary>
	/// Sent as a byte, so Normal, Good and Bad travel as 0, 1 and 2.
	/// </summary>
	private enum MetalDetectorState
	{
		Normal,
		Good,
		Bad
	};

	protected override void Start()
	{
		base.Start();

		detectionEvent.onTriggerEnter.AddListener(OnDetectionEventEnter);
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_SET_STATE = networkObject.RegisterRPC(ClientSetState);
	}

	private void OnDetectionEventEnter(ColliderTriggerEvent triggerEvent, Collider other)
	{
		// Only the server runs detection, one at a time; entries during the two seconds are ignored.
		if (detectionCoroutine == null && networkObject != null && networkObject.IsServer())
		{
			detectionCoroutine = StartCoroutine(DetectionSystem());
		}
	}

	private IEnumerator DetectionSystem()
	{
		// The integer Random.Range excludes its upper bound, so it returns 0 or 1; a 1 picks Bad.
		if (System.Convert.ToBoolean(Random.Range(0, 2)))
		{
			//Bad
			networkObject.SendRPC(RPC_CLIENT_SET_STATE, RPCRecievers.All, (byte)MetalDetectorState.Bad);
		}
		else
		{
			//Good
			networkObject.SendRPC(RPC_CLIENT_SET_STATE, RPCRecievers.All, (byte)MetalDetectorState.Good);
		}

		yield return seconds;

		networkObject.SendRPC(RPC_CLIENT_SET_STATE, RPCRecievers.All, (byte)MetalDetectorState.Normal);

		// Cleared only after Normal is sent, so the next trigger entry can start a new cycle.
		detectionCoroutine = null;
	}

	private void ClientSetState(HawkNetReader reader, HawkRPCInfo info)
	{
		MetalDetectorState state = (MetalDetectorState)reader.ReadByte();

		switch (state)
		{
			case MetalDetectorState.Normal:
				// sharedMaterials returns a copy of the array, so the edited array has to be
				// assigned back; materialIndex must lie within that array.
				Material[] materials = meshRenderer.sharedMaterials;
				materials[materialIndex] = defaultMaterial;
				meshRenderer.sharedMaterials = materials;

				if (badLightObject)
				{
					badLightObject.SetActive(false);
				}

				if (goodLightObject)
				{
					goodLightObject.SetActive(false);
				}

				break;
			case MetalDetectorState.Bad:
				Material[] badMaterials = meshRenderer.sharedMaterials;
				badMaterials[materialIndex] = badMaterial;
				meshRenderer.sharedMaterials = badMaterials;

				WobblySoundRoomManager.PlayOneShot(soundRoom, badSound, transform.position);
				if (badLightObject)
				{
					badLightObject.SetActive(true);
				}

				if (goodLightObject)
				{
					goodLightObject.SetActive(false);
				}
				break;
			case MetalDetectorState.Good:
				Material[] goodMaterials = meshRenderer.sharedMaterials;
				goodMaterials[materialIndex] = goodMaterial;
				meshRenderer.sharedMaterials = goodMaterials;

				WobblySoundRoomManager.PlayOneShot(soundRoom, goodSound, transform.position);
				if (badLightObject)
				{
					badLightObject.SetActive(false);
				}

				if (goodLightObject)
				{
					goodLightObject.SetActive(true);
				}
				break;
		}
	}
}
