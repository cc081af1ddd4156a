/*
 * Accepts museum artifacts dropped into a deposit trigger and removes them once a nearby player's
 * client confirms the find. On trigger entry, the artifact's network id is recorded together with
 * the players inside playerRadius. Check then asks the owner of each of those players, through
 * RPC_CLIENT_CHECK, to mark the artifact found. A client whose SetFound succeeds answers with
 * RPC_SERVER_CONFIRM. The server accepts a confirmation only from a listed player, sent by that
 * player's owner, while the entry is still in checkingArtifacts. It then destroys the artifact and
 * deactivates it everywhere. Entries expire after two seconds.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ServerMuseumArtifactDeposit : HawkNetworkBehaviour
{
	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		if (this.depositTrigger)
		{
			this.depositTrigger.onTriggerEnter.AddListener(new UnityEngine.Events.UnityAction<ColliderTriggerEvent, Collider>(this.OnDepositTriggerEnter));
		}
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		this.RPC_CLIENT_CHECK = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientCheck));
		this.RPC_SERVER_CONFIRM = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ServerConfirm));
		this.RPC_CLIENT_SET_ACTIVE = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientSetActive));
	}

	private void OnDepositTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
	{
		MuseumArtifact artifact = UnityExtensions.GetComponentElseParent<MuseumArtifact>(collider);
		if (artifact)
		{
			// Ignores the same artifact entering again within 0.2 seconds; a different artifact
			// resets this.
			if (this.previousChecked == artifact && Time.time - this.previousCheckTime < 0.2f)
			{
				return;
			}
			this.previousChecked = artifact;
			this.previousCheckTime = Time.time;
			HawkNetworkBehaviour artifactBehaviour = artifact.GetComponent<HawkNetworkBehaviour>();
			if (artifactBehaviour && artifactBehaviour.networkObject != null)
			{
				uint networkID = artifactBehaviour.networkObject.GetNetworkID();
				// Only one check runs per artifact at a time. The player list captured here is the
				// allow-list that ServerConfirm checks.
				if (!this.checkingArtifacts.ContainsKey(networkID))
				{
					List<PlayerController> playerControllersWithinRadius = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(base.transform.position, this.playerRadius, false);
					if (playerControllersWithinRadius != null)
					{
						this.checkingArtifacts.Add(networkID, playerControllersWithinRadius);
						base.StartCoroutine(this.Check(networkID, playerControllersWithinRadius));
					}
				}
			}
		}
	}

	private IEnumerator Check(uint networkid, List<PlayerController> controllers)
	{
		for (int i = 0; i < controllers.Count; i++)
		{
			if (controllers[i])
			{
				// The payload order is player network id, then artifact network id, and
				// ClientCheck reads them in that order.
				this.networkObject.SendRPC(this.RPC_CLIENT_CHECK, controllers[i].networkObject.GetOwner(), new object[]
				{
					controllers[i].networkObject.GetNetworkID(),
					networkid
				});
			}
		}
		// Confirmation window: after two seconds the entry is removed, and later confirmations for
		// this artifact are ignored.
		yield return new WaitForSeconds(2f);
		this.checkingArtifacts.Remove(networkid);
		yield break;
	}

	private void ServerConfirm(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!this.networkObject.IsServer())
		{
			return;
		}
		PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
		uint artifactNetworkID = reader.ReadUInt32();
		List<PlayerController> allowedControllers;
		// Example: with players P1 and P2 in range, if both confirm, the first confirmation
		// removes the entry below. The second then fails TryGetValue, so the artifact is handled
		// only once.
		if (playerController && playerController.networkObject.GetOwner() == info.sender && this.checkingArtifacts.TryGetValue(artifactNetworkID, out allowedControllers) && allowedControllers.Contains(playerController))
		{
			HawkNetworkBehaviour hawkNetworkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(artifactNetworkID);
			if (hawkNetworkBehaviour)
			{
				// The network object is destroyed after a two-second delay, while the RPC
				// deactivates it on every receiver straight away.
				hawkNetworkBehaviour.networkObject.Destroy(2f);
				this.networkObject.SendRPC(this.RPC_CLIENT_SET_ACTIVE, RPCRecievers.All, new object[]
				{
					artifactNetworkID,
					false
				});
			}
			this.checkingArtifacts.Remove(artifactNetworkID);
		}
	}

	private void ClientCheck(HawkNetReader reader, HawkRPCInfo info)
	{
		PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
		uint netID = reader.ReadUInt32();
		if (playerController)
		{
			HawkNetworkBehaviour hawkNetworkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(netID);
			if (hawkNetworkBehaviour)
			{
				MuseumArtifact artifact = hawkNetworkBehaviour.GetComponent<MuseumArtifact>();
				// The server is asked to confirm only if the mission accepted the find on this
				// client.
				if (artifact && artifact.SetFound(true))
				{
					this.networkObject.SendRPC(this.RPC_SERVER_CONFIRM, RPCRecievers.Server, new object[]
					{
						playerController.networkObject.GetNetworkID(),
						netID
					});
				}
			}
		}
	}

	private void ClientSetActive(HawkNetReader reader, HawkRPCInfo info)
	{
		uint netID = reader.ReadUInt32();
		HawkNetworkBehaviour hawkNetworkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(netID);
		if (hawkNetworkBehaviour)
		{
			// The second field is the active flag; it is read only when the behaviour is found.
			hawkNetworkBehaviour.gameObject.SetActive(reader.ReadBoolean());
		}
	}

	private void OnDrawGizmosSelected()
	{
		Gizmos.color = Color.white;
		Gizmos.DrawWireSphere(base.transform.position, this.playerRadius);
	}

	private byte RPC_CLIENT_CHECK;

	private byte RPC_SERVER_CONFIRM;

	private byte RPC_CLIENT_SET_ACTIVE;

	[SerializeField]
	private ColliderTriggerEvent depositTrigger;

	[SerializeField]
	private float playerRadius = 20f;

	private Dictionary<uint, List<PlayerController>> checkingArtifacts = new Dictionary<uint, List<PlayerController>>();

	private MuseumArtifact previousChecked;

	private float previousCheckTime;
}
