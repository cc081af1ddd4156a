/*
 * Shows one of an ordered set of rubble models at a time; the server steps the index and mirrors
 * it to owners, whose clients accept it only from the host. With four models, Smash moves the
 * index to 1 and then 2 returning false, then to 3 returning true, while GetSmashProgress goes 0,
 * 1/3, 2/3 and 1.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class ConstructionRecycleMachineCrusher_Rubble : HawkNetworkSubBehaviour {
	//RPC
	private byte RPC_CLIENT_SET_RUBBLE;

    [SerializeField]
	private GameObject[] rubbleGameObjects;
	private int currentRubble = 0;

	public override void RegisterRPCs(HawkNetworkObject networkObject) {
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_RUBBLE = networkObject.RegisterRPC(ClientSetRubble);
    }

    public bool Smash() {
		if (currentRubble >= rubbleGameObjects.Length) { return true; }

		ShowRubble(++currentRubble);

		return currentRubble >= rubbleGameObjects.Length - 1;
	}

	public void ResetRubble() {
		ShowRubble(0);
	}

	private void ShowRubble(int rubble) {
		if (networkObject == null || !networkObject.IsServer()) { return; }

		networkObject.SendRPC(RPC_CLIENT_SET_RUBBLE, true, RPCRecievers.Owners, (byte)rubble);
		ShowRubble_Internal(rubble);
	}

	private void ShowRubble_Internal(int rubble) {
		// Out-of-range indices are ignored and the current model stays shown.
		if (rubble < 0 || rubble >= rubbleGameObjects.Length) { return; } 

		//Reset etc
		currentRubble = rubble;

		//Update visuals
		for (int i = 0; i < rubbleGameObjects.Length; i++) {
			rubbleGameObjects[i].SetActive(rubble == i);
		}
    }

    private void ClientSetRubble(HawkNetReader reader, HawkRPCInfo info) {
		if (!info.sender.IsHost) { return; }

		byte rubble = reader.ReadByte();
		ShowRubble_Internal(rubble);
	}

	public float GetSmashProgress() {
		return ((float)currentRubble) / (rubbleGameObjects.Length - 1);
	}
}
