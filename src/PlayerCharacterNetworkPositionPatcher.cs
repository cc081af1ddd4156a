using UnityEngine;
using HawkNetworking;

/// <summary>
/// When PlayerCharacters stands on platforms that is unparented, they might drift out of sync.
/// This is the server authorative fix of fixing networked character position.
/// </summary>
[DisallowMultipleComponent]
public class PlayerCharacterNetworkPositionPatcher : MonoBehaviour
{
    /// <summary>
    /// Assigned in RegisterRPCs; stays 0 if no PlayerCharacter sits on this object, since the
    /// callback is then never added.
    /// </summary>
    private byte RPC_CLIENT_CHARACTER_NETWORK_POSITION_PATCHER;

    [SerializeField] private Transform[] transformsToSyncPosition;

    private const float SERVER_SYNC_RATE = 1f; /* seconds */

    private PlayerCharacter playerCharacter;

    /// <summary>
    /// Holds one entry per array slot, filled in Awake; empty slots keep a zero placeholder so
    /// the server can overwrite entries by array index.
    /// </summary>
    private HawkMessageList<HawkVector3Type> transformPositions = new HawkMessageList<HawkVector3Type>();
    /// <summary>
    /// Starts at 0, so the first server sync fires as soon as Time.time reaches SERVER_SYNC_RATE.
    /// </summary>
    private float lastSyncTime;

    private void Awake()
    {
        playerCharacter = GetComponent<PlayerCharacter>();

        if (playerCharacter)
        {
            playerCharacter.registerRPCs.AddCallback(RegisterRPCs);
        }

        // Add internal transforms to be synced.
        foreach (var trans in transformsToSyncPosition)
        {
            if (trans)
            {
                // Local positions, so the values are relative to each transform's parent rather
                // than world space.
                transformPositions.Add(new HawkVector3Type(trans.localPosition));
            }
            else
            {
                transformPositions.Add(new HawkVector3Type(Vector3.zero));
            }
        }
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_CHARACTER_NETWORK_POSITION_PATCHER = networkObject.RegisterRPC(ClientCharacterNetworkPositionPatcher);
    }

    private void Update()
    {
        if (!playerCharacter)
        {
            return;
        }
        
        if (playerCharacter.networkObject == null)
        {
            return;
        }

        if (playerCharacter.networkObject.IsServer())
        {
            // With a rate of 1 second and a frame at t=3.02 after a sync at t=2.0, the next send
            // happens then and the clock restarts from 3.02, so drift accumulates rather than
            // catching up.
            if (Time.time - lastSyncTime >= SERVER_SYNC_RATE)
            {
                lastSyncTime = Time.time;
                ServerCharacterNetworkPositionPatcher();
            }

        }
    }

    private void ServerCharacterNetworkPositionPatcher()
    {
        if (!playerCharacter.networkObject.IsServer())
        {
            return;
        }

        for (int i = 0; i < transformsToSyncPosition.Length; i++)
        {
            Transform trans = transformsToSyncPosition[i];
            if (!trans)
            {
                continue;
            }

            // Indexes the list by array position; Awake keeps a placeholder for every null slot.
            transformPositions[i] = trans.localPosition;
        }

        // Unreliable is acceptable because a newer snapshot follows every second; a lost packet
        // only delays correction.
        playerCharacter.networkObject.SendRPCUnreliable(RPC_CLIENT_CHARACTER_NETWORK_POSITION_PATCHER, RPCRecievers.All, transformPositions.SerializeNonAlloc());
    }

    private void ClientCharacterNetworkPositionPatcher(HawkNetReader reader, HawkRPCInfo info)
    {
        HawkMessageList<HawkVector3Type> recievedTransformPositions = reader.ReadBytesAndSize().Deserialize<HawkMessageList<HawkVector3Type>>();

        // Ignores packets whose count differs from the local array, so a mismatched prefab setup
        // is skipped instead of indexing past the end.
        if (recievedTransformPositions.Count == transformsToSyncPosition.Length)
        {
            for (int i = 0; i < transformsToSyncPosition.Length; i++)
            {
                Transform trans = transformsToSyncPosition[i];
                if (!trans)
                {
                    continue;
                }

                Vector3 position = recievedTransformPositions[i];
                trans.localPosition = position;
            }
        }
    }
}
