/*
 * Runs a networked lab machine that dyes nearby players. A server-side button press disables the
 * button and tells every peer to play the animator's Start state. Animation events then dye
 * characters within dyeRadius on the server and, when the animation ends, schedule the button's
 * return after dyeTimeSeconds and broadcast a random dialog index for each peer to play.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class JellyManBasementLabMachine : HawkNetworkBehaviour
{
	[SerializeField] private Animator animator;
	[SerializeField] private TouchButtonSet touchButton;

	[SerializeField] private Transform dyeCenterTransform;
	[SerializeField]private float dyeRadius = 5.0f;
	[SerializeField] private Color playerDyeColor;
	[SerializeField] private float dyeTimeSeconds = 5.0f;

	[SerializeField] private PlayerNPCDialog npcDialogController;
	[SerializeField] private NPCDialogScriptableObject[] dialogs;

	private byte RPC_CLIENT_ACTIVATE;
	private byte RPC_CLIENT_PLAY_DIALOG;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_ACTIVATE = networkObject.RegisterRPC(ClientActivate);
		RPC_CLIENT_PLAY_DIALOG = networkObject.RegisterRPC(ClientPlayDialog);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		touchButton.onButtonPressed.AddListener(OnActivateButtonPressed);
	}

	/// <summary>
	/// Only the server reacts; Random.Range with ints excludes the upper bound, so the index is 0
	/// to Length-1.
	/// </summary>
	public void AnimationEvent_FinishedAnimation()
	{
		if (networkObject != null && networkObject.IsServer())
		{
			StartCoroutine(EnableButtonAfterTime());

			if (dialogs != null && dialogs.Length > 0)
			{
				byte dialogIndex = (byte)Random.Range(0, dialogs.Length);
				networkObject.SendRPC(RPC_CLIENT_PLAY_DIALOG, RPCRecievers.All, dialogIndex);
			}
		}
	}

	private IEnumerator EnableButtonAfterTime()
	{
		// The button returns dyeTimeSeconds after the animation ends.
		yield return new WaitForSeconds(dyeTimeSeconds);

		if (touchButton)
		{
			touchButton.SetOn(true, true, true);
		}
	}

	/// <summary>
	/// Collects characters whose colliders overlap the sphere, ignoring triggers; the HashSet makes
	/// a character with several colliders get dyed once, for dyeTimeSeconds.
	/// </summary>
	public void AnimationEvent_DyePlayers()
	{
		if (networkObject != null && networkObject.IsServer() && dyeCenterTransform)
		{
			Collider[] colliders = Physics.OverlapSphere(dyeCenterTransform.position, dyeRadius, int.MaxValue, QueryTriggerInteraction.Ignore);
			HashSet<CharacterCustomize> characterSet = new();
			for (int i = 0; i < colliders.Length; i++)
			{
				CharacterCustomize character = colliders[i].GetComponentElseParent<CharacterCustomize>();
				if (character)
				{
					characterSet.Add(character);
				}
			}

			foreach (CharacterCustomize character in characterSet)
			{
				character.SetCharacterColor(playerDyeColor, true, dyeTimeSeconds);
			}
		}
	}

	private void OnActivateButtonPressed()
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}

		if (touchButton)
		{
			touchButton.SetOn(false, true, true);
		}
		networkObject.SendRPC(RPC_CLIENT_ACTIVATE, HawkNetworking.RPCRecievers.All);
	}

	private void ClientPlayDialog(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!info.sender.IsHost)
		{
			return;
		}

		byte dialogIndex = reader.ReadByte();
		// The bounds check rejects an index outside this peer's dialogs array; a missing
		// controller or a null entry skips the dialog.
		if (npcDialogController && dialogIndex >= 0 && dialogIndex < dialogs.Length)
		{
			NPCDialogScriptableObject dialogScriptableObject = dialogs[dialogIndex];
			if (dialogScriptableObject)
			{
				npcDialogController.PlayDialog(dialogScriptableObject, NPCDialogType.Interrupt, true, this);
			}
		}
	}

	private void ClientActivate(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!info.sender.IsHost)
		{
			return;
		}

		if (animator)
		{
			animator.Play("Start");
		}
	}

	private void OnDrawGizmosSelected()
	{
		if (dyeCenterTransform)
		{
			Gizmos.color = Color.red;
			Gizmos.DrawWireSphere(dyeCenterTransform.position, dyeRadius);
		}
	}
}
