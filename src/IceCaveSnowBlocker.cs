/*
 * Plays a networked cave-shake cutscene and then swaps a snow blocker's visible objects for its
 * hidden ones. The server sends the cutscene RPC at most once. Every machine that receives it runs
 * ChangingCoroutine. Inside that coroutine the server respawns players standing in the respawn
 * trigger, each machine shakes the camera and plays a sound for its own local players in the
 * cutscene trigger, and the particle one-shots play. After four seconds the server sends a
 * buffered RPC that activates one object set and deactivates the other. While the coroutine runs,
 * bIsSnowBlockerChanging makes the server also respawn anyone entering the respawn trigger.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class IceCaveSnowBlocker : HawkNetworkBehaviour
{
	/// <summary>
	/// Assigned in RegisterRPCs and passed to SendRPC so receivers route the call to
	/// ClientCutscene.
	/// </summary>
	private byte RPC_CLIENT_CUTSCENE;

	private byte RPC_CLIENT_SET_SNOWBLOCKER_DISABLED;

	[SerializeField]
	private WobblyPlayerCharacterTrigger respawnTrigger;

	[SerializeField]
	private GameObject[] showWhenSnowBlockerInvisible;

	[SerializeField]
	private GameObject[] showWhenSnowBlockerVisible;

	[SerializeField]
	private BaseParticle[] playOnCutsceneOneshots;

	[SerializeField]
	[EventRef]
	private string caveShakeSound = "event:/Objects/IceCave/Objects_2D_IceCave_Gong_CaveShake";

	[SerializeField]
	private WobblyPlayerCharacterTrigger cutsceneTrigger;

	[SerializeField]
	private CameraShakeSettings shakeSettings;

	/// <summary>
	/// True from the start of ChangingCoroutine until its four-second wait ends;
	/// OnServerRespawnTriggerPlayerEntered reads it.
	/// </summary>
	private bool bIsSnowBlockerChanging;

	private Coroutine cutsceneCoroutine;

	/// <summary>
	/// Set only on the server, so later ServerPlayCutscene calls send no second cutscene RPC.
	/// </summary>
	private bool bPlayedCutscene;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_CUTSCENE = networkObject.RegisterRPC(ClientCutscene);
		RPC_CLIENT_SET_SNOWBLOCKER_DISABLED = networkObject.RegisterRPC(ClientSetSnowBlockerDisabled);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		respawnTrigger.onServerPlayerEnter += OnServerRespawnTriggerPlayerEntered;
	}

	private void OnServerRespawnTriggerPlayerEntered(PlayerCharacter playerCharacter)
	{
		// Covers players who walk in mid-change; players already inside at the start are handled
		// by the loop in ChangingCoroutine.
		if (bIsSnowBlockerChanging && playerCharacter)
		{
			PlayerController playerController = playerCharacter.GetPlayerController();
			if (playerController)
			{
				playerController.ClientRequestRespawn();
			}
		}
	}

	private IEnumerator ChangingCoroutine()
	{
		bIsSnowBlockerChanging = true;
		if (networkObject.IsServer())
		{
			List<PlayerCharacter> overlappingPlayers = respawnTrigger.GetOverlappingPlayers();
			foreach (PlayerCharacter overlappingPlayer in overlappingPlayers)
			{
				PlayerController playerController = overlappingPlayer.GetPlayerController();
				if (playerController)
				{
					playerController.ClientRequestRespawn();
				}
			}
		}
		// Only players local to this machine get the shake and sound, so each client handles its
		// own players.
		List<PlayerCharacter> cutscenePlayersLocal = cutsceneTrigger.GetOverlappingLocalPlayers();
		foreach (PlayerCharacter cutscenePlayer in cutscenePlayersLocal)
		{
			PlayerController cutscenePlayerController = cutscenePlayer.GetPlayerController();
			if (cutscenePlayerController)
			{
				cutscenePlayerController.ShakeCamera(shakeSettings);
			}
		}
		if (cutscenePlayersLocal.Count > 0 && !string.IsNullOrEmpty(caveShakeSound))
		{
			RuntimeManager.PlayOneShot(caveShakeSound);
		}
		if (playOnCutsceneOneshots != null)
		{
			foreach (BaseParticle baseParticle in playOnCutsceneOneshots)
			{
				baseParticle.Play();
			}
		}
		yield return new WaitForSeconds(4f);
		if (networkObject.IsServer())
		{
			// Only the server sends the swap, so all machines change the objects when the server's
			// wait ends.
			networkObject.SendRPC(RPC_CLIENT_SET_SNOWBLOCKER_DISABLED, bBuffered: true, RPCRecievers.All);
		}
		bIsSnowBlockerChanging = false;
	}

	public void ServerPlayCutscene()
	{
		// networkObject is null before network start, and the call then does nothing.
		if (networkObject == null || bPlayedCutscene)
		{
			return;
		}
		if (networkObject.IsServer())
		{
			bPlayedCutscene = true;
			networkObject.SendRPC(RPC_CLIENT_CUTSCENE, RPCRecievers.All);
		}
	}

	private void ClientCutscene(HawkNetReader reader, HawkRPCInfo info)
	{
		if (info.sender.IsHost)
		{
			// A repeated cutscene RPC restarts the sequence instead of running two coroutines at
			// once.
			if (cutsceneCoroutine != null)
			{
				StopCoroutine(cutsceneCoroutine);
			}
			cutsceneCoroutine = StartCoroutine(ChangingCoroutine());
		}
	}

	private void ClientSetSnowBlockerDisabled(HawkNetReader reader, HawkRPCInfo info)
	{
		// Both handlers ignore RPCs whose sender is not the host.
		if (!info.sender.IsHost)
		{
			return;
		}
		// Null arrays and null entries are skipped.
		if (showWhenSnowBlockerInvisible != null)
		{
			for (int i = 0; i < showWhenSnowBlockerInvisible.Length; i++)
			{
				if (showWhenSnowBlockerInvisible[i])
				{
					showWhenSnowBlockerInvisible[i].SetActive(value: true);
				}
			}
		}
		if (showWhenSnowBlockerVisible != null)
		{
			for (int j = 0; j < showWhenSnowBlockerVisible.Length; j++)
			{
				if (showWhenSnowBlockerVisible[j])
				{
					showWhenSnowBlockerVisible[j].SetActive(value: false);
				}
			}
		}
	}
}
