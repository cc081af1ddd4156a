/*
 * Tracks players inside the mine trigger, turning off their customisation while they are inside,
 * and can teleport them all out. A count per character of the colliders inside the trigger makes a
 * player enter on the first collider and exit when the last one leaves. A destroy callback drops
 * players who are destroyed while inside. Grabbing the ghost rock swaps the normal fog for ghost
 * fog, and the server sends this to clients. Exit sends tracked players to the teleport points in
 * turn.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

//This script keeps track of players in that area
public class MineArea : StaticObject
{
	[SerializeField]
	private Transform[] teleportTransforms;

	[SerializeField]
	private BaseParticle normalFogParticle;
	[SerializeField]
	private BaseParticle ghostFogParticle;

	private byte RPC_CLIENT_GHOST_ROCK_GRABBED;

	/// <summary>
	/// Value is how many of the character's colliders are currently inside the trigger.
	/// </summary>
	private Dictionary<PlayerCharacter, int> characters = new Dictionary<PlayerCharacter, int>();

	#region NETWORKING
	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_GHOST_ROCK_GRABBED = networkObject.RegisterRPC(ClientGhostRockGrabbed);
	}

	#endregion


	private void OnCharacterEnter(PlayerCharacter playerCharacter)
	{
		// Removed again in OnCharacterExit; it drops a destroyed player from the dictionary.
		playerCharacter.networkObject.onDestroy.AddCallback(OnObjectDestroy);

		CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
		if (characterCustomize)
		{
			// Passes this area as the source, so OnCharacterExit can lift the same restriction.
			characterCustomize.SetAllowCustoms(this, false);
		}
	}

	private void OnCharacterExit(PlayerCharacter playerCharacter)
	{
		playerCharacter.networkObject.onDestroy.RemoveCallback(OnObjectDestroy);

		CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
		if (characterCustomize)
		{
			characterCustomize.SetAllowCustoms(this, true);
		}
	}

	public void OnGhostRockGrabbed()
	{
		if (normalFogParticle)
		{
			normalFogParticle.Stop();
		}

		if (ghostFogParticle)
		{
			ghostFogParticle.Play();
		}

		if (networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_GHOST_ROCK_GRABBED, true, RPCRecievers.Everyone);
		}
	}

	private void OnTriggerEnter(Collider other)
	{
		PlayerCharacter playerCharacter = other.GetComponentElseParent<PlayerCharacter>();

		if (playerCharacter)
		{
			if (characters.TryGetValue(playerCharacter, out var value))
			{
				characters[playerCharacter]++;
			}
			else
			{
				characters.Add(playerCharacter, 1);
				OnCharacterEnter(playerCharacter);
			}
		}
	}

	private void OnTriggerExit(Collider other)
	{
		PlayerCharacter playerCharacter = other.GetComponentElseParent<PlayerCharacter>();

		if (playerCharacter && characters.TryGetValue(playerCharacter, out var value))
		{
			// Example: with two colliders inside, the count goes 2 to 1 and the player stays; at 1
			// to 0 the player is removed and the exit runs.
			value = --characters[playerCharacter];

			if (value <= 0)
			{
				characters.Remove(playerCharacter);
				OnCharacterExit(playerCharacter);
			}
		}
	}

	private void OnObjectDestroy(HawkNetworkObject networkObject)
	{
		if (networkObject.GetNetworkBehaviour() is PlayerCharacter playerCharacter)
		{
			// Removes the entry directly, without running OnCharacterExit.
			characters.Remove(playerCharacter);
		}
	}

	public void Exit()
	{
		if (teleportTransforms == null)
		{
			return;
		}

		int i = 0;
		// Teleport points are assigned in turn: with 2 points and 3 players, the indices used are
		// 0, 1, 0.
		foreach (var kvp in characters)
		{
			if (kvp.Key)
			{
				// OnCharacterExit does not change the dictionary, so the foreach over it can
				// continue.
				OnCharacterExit(kvp.Key);

				if (i >= teleportTransforms.Length)
				{
					i = 0;
				}

				var teleportTransform = teleportTransforms[i];
				if (teleportTransform)
				{

					if (kvp.Key.GetPlayerController())
					{
						kvp.Key.GetPlayerController().GetPlayerControllerInteractor().ForceRequestExit();
					}

					kvp.Key?.SetPlayerPositionAndRotation(teleportTransform.position, teleportTransform.rotation, bResetVelocity: true);
				}

				i++;
			}
		}

		// Cleared after the loop because removing entries inside the foreach would throw.
		characters.Clear();
	}

	#region RPCS

	private void ClientGhostRockGrabbed(HawkNetReader reader, HawkRPCInfo info)
	{
		if (networkObject.IsServer())
		{
			return;
		}

		OnGhostRockGrabbed();
	}

	#endregion	

	private void OnDrawGizmos()
	{
		Gizmos.color = Color.black;

		if (teleportTransforms != null)
		{
			foreach (var teleportTransform in teleportTransforms)
			{
				// Draws one cube above each teleport point.
				Gizmos.DrawWireCube(teleportTransform.position + Vector3.up * 0.5f, Vector3.one);
			}
		}
	}
}
