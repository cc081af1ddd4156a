/*
 * Shows up to 64 plank objects from a 64-bit mask that the server owns and sends to clients. The
 * server-only setters change the mask, send it through the one registered RPC, and then apply it
 * locally. Clients apply each mask they receive the same way. Applying the mask switches each
 * plank on or off, plays the placement sound when any bit is set, and queues a mesh recombine on
 * the main thread.
 */
using HawkNetworking;
using MeshCombineStudio;
using UnityEngine;

public class LumberPlanksPlacement : HawkNetworkBehaviour
{
	[SerializeField]
	[FMODUnity.EventRef]
	private string placementSound = "event:/Impacts/Impacts_Plank";

	[SerializeField]
	private GameObject[] plankGameObjects;
	[SerializeField]
	private MeshCombiner meshCombiner;

	/// <summary>
	/// Bit i drives plankGameObjects[i]; bits past the array length have no effect, and a mask of 0
	/// hides every plank.
	/// </summary>
	private ulong visibleMask;
	private byte RPC_CLIENT_UPDATE_PLANKS_VISIBLE;

	/// <summary>
	/// Created once in the constructor and reused for every MainThreadManager.Run call.
	/// </summary>
	private System.Action updateMeshCombiner;

	public LumberPlanksPlacement()
	{
		updateMeshCombiner = UpdateMeshCombiner;
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_UPDATE_PLANKS_VISIBLE = networkObject.RegisterRPC(ClientUpdatePlanksVisible);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		OnVisibleMaskUpdated();
	}

	private void OnVisibleMaskUpdated()
	{
		// Capped at 64 because the mask holds only 64 bits; in C#, shifting 1UL by 64 or more
		// wraps, since the shift count keeps only its low 6 bits.
		int length = plankGameObjects.Length > 64 ? 64 : plankGameObjects.Length;
		for (int i = 0; i < length; i++)
		{
			if (plankGameObjects[i])
			{
				ulong plankBit = 1UL << i;
				plankGameObjects[i].SetActive((visibleMask & plankBit) != 0);
			}
		}

		// Plays on every update that leaves any plank visible, including one that hides a plank
		// while others stay.
		if (visibleMask != 0)
		{
			FMODUnity.RuntimeManager.PlayOneShot(placementSound, transform.position);
		}

		MainThreadManager.Run(updateMeshCombiner);
	}

	private void UpdateMeshCombiner()
	{
		//Update the meshcombiner
		if (meshCombiner)
		{
			// The old combined meshes are removed before recombining, so planks that were just
			// hidden or shown are reflected in the result.
			meshCombiner.DestroyCombinedObjects();
			meshCombiner.CombineAll();
		}
	}


	private void ClientUpdatePlanksVisible(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server has already applied this mask before sending it, so it skips the repeat.
		if (networkObject.IsServer())
		{
			return;
		}

		visibleMask = reader.ReadUInt64();

		OnVisibleMaskUpdated();
	}

	public void SetVisiblePlanks(int planksVisible)
	{
		if (networkObject == null || networkObject.IsServer() == false)
		{
			return;
		}

		visibleMask = 0;
		// Sets the lowest planksVisible bits: 3 gives binary 111 (value 7), and 0 or a negative
		// count leaves the mask at 0.
		for (int i = 0; i < planksVisible; i++)
		{
			visibleMask |= 1UL << i;
		}

		networkObject.SendRPC(RPC_CLIENT_UPDATE_PLANKS_VISIBLE, true, RPCRecievers.Everyone, visibleMask);

		OnVisibleMaskUpdated();
	}

	public void SetVisible(int plankIndex, bool bVisible)
	{
		if (networkObject == null || networkObject.IsServer() == false)
		{
			return;
		}

		// Example: index 5 sets or clears the bit worth 32 and leaves all other bits unchanged.
		if (plankIndex < 0 || plankIndex >= 64)
		{
			Debug.LogError("Cannot have more then 64 planks");
			return;
		}

		if (bVisible)
		{
			visibleMask |= 1UL << plankIndex;
		}
		else
		{
			visibleMask &= ~(1UL << plankIndex);
		}

		networkObject.SendRPC(RPC_CLIENT_UPDATE_PLANKS_VISIBLE, true, RPCRecievers.Everyone, visibleMask);

		OnVisibleMaskUpdated();
	}

	public void ResetVisible()
	{
		if (networkObject == null || networkObject.IsServer() == false)
		{
			return;
		}

		visibleMask = 0;
		networkObject.SendRPC(RPC_CLIENT_UPDATE_PLANKS_VISIBLE, true, RPCRecievers.Everyone, visibleMask);

		OnVisibleMaskUpdated();
	}

	/// <summary>
	/// Returns the full array length, which can be more than the 64 planks the mask can show.
	/// </summary>
	public int MaxPlanks()
	{
		return plankGameObjects.Length;
	}
}
