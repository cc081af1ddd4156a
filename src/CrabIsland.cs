/*
 * Raises the island once the server's bundle button system completes. A buffered RPC reaches every
 * peer, which reveals hidden renderers, plays a sound and shakes the cameras of local players. The
 * anchor then moves to world y 0 over the camera shake's duration. The server moves it through its
 * Rigidbody on fixed updates; clients set the transform each frame.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CrabIsland : HawkNetworkBehaviour
{
	private byte RPC_CLIENT_RAISE;

	[SerializeField]
	private Transform anchorTransform;

	[SerializeField]
	private BundleButtonSystem buttonSystem;

	[SerializeField]
	private Renderer[] showRenderersOnUnlock;

	[SerializeField]
	private CameraShakeSettings cameraShake;

	[SerializeField]
	[EventRef]
	private string risingSoundOneShot;

	/// <summary>
	/// Guards against the raise running twice if the RPC arrives more than once.
	/// </summary>
	private bool bRaised;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_RAISE = networkObject.RegisterRPC(ClientRaise);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		// The renderers are hidden until the raise starts.
		for (int i = 0; i < showRenderersOnUnlock.Length; i++)
		{
			if (showRenderersOnUnlock[i])
			{
				showRenderersOnUnlock[i].enabled = false;
			}
		}
		// Only the server listens for completion, so a single RPC starts the raise.
		if (networkObject.IsServer() && buttonSystem)
		{
			buttonSystem.onSystemComplete += OnSystemComplete;
		}
	}

	private void OnSystemComplete(BundleButtonSystem buttonSystem)
	{
		networkObject.SendRPC(RPC_CLIENT_RAISE, bBuffered: true, RPCRecievers.Everyone);
	}

	private void ClientRaise(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!bRaised)
		{
			bRaised = true;
			StartCoroutine(Raise());
		}
	}

	private IEnumerator Raise()
	{
		if (!anchorTransform)
		{
			yield break;
		}
		for (int i = 0; i < showRenderersOnUnlock.Length; i++)
		{
			if (showRenderersOnUnlock[i])
			{
				showRenderersOnUnlock[i].enabled = true;
			}
		}
		Vector3 startPosition = anchorTransform.position;
		Rigidbody anchorRigidbody = anchorTransform.GetComponent<Rigidbody>();
		if (!anchorRigidbody)
		{
			Debug.LogError("Anchor doesn't have rigidbody");
			yield break;
		}
		Vector3 endPosition = startPosition;
		// The anchor keeps its x and z and moves only to height 0.
		endPosition.y = 0f;
		float startTime = Time.time;
		float progress = 0f;
		if (!string.IsNullOrEmpty(risingSoundOneShot))
		{
			RuntimeManager.PlayOneShot(risingSoundOneShot);
		}
		List<PlayerController> localPlayerControllers = UnitySingleton<GameInstance>.Instance.GetLocalPlayerControllers();
		for (int j = 0; j < localPlayerControllers.Count; j++)
		{
			if (localPlayerControllers[j])
			{
				localPlayerControllers[j].ShakeCamera(cameraShake);
			}
		}
		WaitForFixedUpdate waiter = new WaitForFixedUpdate();
		// Progress is elapsed time over shake duration; with a 2 s duration, at 1 s the anchor is
		// halfway. The last pass may go past 1, but Vector3.Lerp clamps it, so the anchor ends
		// exactly at endPosition.
		while (progress <= 1f)
		{
			if (networkObject.IsServer())
			{
				// Waiting for fixed update keeps MovePosition in step with physics on the server.
				yield return waiter;
				progress = (Time.fixedTime - startTime) / cameraShake.duration;
				anchorRigidbody.MovePosition(Vector3.Lerp(startPosition, endPosition, progress));
				continue;
			}
			yield return null;
			progress = (Time.time - startTime) / cameraShake.duration;
			anchorTransform.position = Vector3.Lerp(startPosition, endPosition, progress);
		}
	}
}
