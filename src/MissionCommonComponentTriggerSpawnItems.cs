/*
 * Spawns networked item prefabs at set transforms when a local player is in a trigger and the
 * requirements hold. Two events lead to RequestSpawnMissionItems: a local player entering the
 * trigger, or a requirement variable changing while a local player overlaps it. That method checks
 * the requirements on the calling machine and sends an RPC to the server. The server then asks
 * each MissionCommonComponentTriggerSpawnItemsData entry to spawn its prefab, and each entry keeps
 * at most one spawned or pending object.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Assertions;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using HawkNetworking;

[Serializable]
public class MissionCommonComponentTriggerSpawnItemsData
{
    [SerializeField]
    private AssetReference prefab;

    [SerializeField]
    private Transform spawnTransform;

    /// <summary>
    /// The object this entry spawned; while it still tests true, TrySpawn does nothing.
    /// </summary>
    [NonSerialized]
    private HawkNetworkBehaviour spawnedObject;

    /// <summary>
    /// Covers the gap between requesting the spawn and its callback, so repeated requests in that
    /// window do not spawn duplicates.
    /// </summary>
    [NonSerialized]
    private bool bSpawningObject = false;

    public void TrySpawn()
    {
        //Don't spawn, if already spawned or spawning.
        if (spawnedObject || bSpawningObject)
        {
            return;
        }
        bSpawningObject = true;
        NetworkPrefab.SpawnNetworkPrefab(prefab, (spawnedObject) => {
            bSpawningObject = false;
            this.spawnedObject = spawnedObject;
            // The lambda parameter shadows the field, hence this.spawnedObject. DynamicObject
            // instances stay unparented at the spawn pose; anything else is parented to
            // spawnTransform.
            if (!(spawnedObject is DynamicObject))
            {
                spawnedObject.transform.parent = spawnTransform;
            }
        }, position: spawnTransform.position, rotation: spawnTransform.rotation);
    }
}

public class MissionCommonComponentTriggerSpawnItems : HawkNetworkSubBehaviour
{
    [SerializeField]
    private WobblyPlayerCharacterTrigger characterTrigger;

    [SerializeField]
    private MissionCommonComponentTriggerSpawnItemsData[] spawnItemsDatas;

    [SerializeField]
    private MissionCommonComponentRequirement[] requirements;

    /// <summary>
    /// RPC ID assigned in RegisterRPCs; the SendRPC in RequestSpawnMissionItems depends on it
    /// having been registered.
    /// </summary>
    private byte RPC_SERVER_SPAWN_MISSION_ITEMS;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_SERVER_SPAWN_MISSION_ITEMS = networkObject.RegisterRPC(ServerSpawnMissionItems);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;
    }

    private void OnEnable()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].SetupVariableChangeCallback(OnVariableChanged);
            }
        }
    }

    private void OnDisable()
    {

        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].UnsetupVariableChangeCallback(OnVariableChanged);
            }
        }
    }

    void OnVariableChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
    {
        // Variable changes only lead to a spawn request while at least one local player overlaps
        // the trigger.
        if (characterTrigger.GetOverlappingLocalPlayers().Count > 0)
        {
            RequestSpawnMissionItems();
        }
    }

    protected override void OnValidate()
    {
        base.OnValidate();

        if (!gameObject.GetComponentElseParent<HawkNetworkBehaviour>())
        {
            Debug.LogError(gameObject.name + " needs a " + typeof(HawkNetworkBehaviour) + " to function properly", gameObject);
        }
    }

    private void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        RequestSpawnMissionItems();
    }

    /// <summary>
    /// Requirements are checked here on the requesting side only; the server handler does not check
    /// them again.
    /// </summary>
    public void RequestSpawnMissionItems()
    {
        if (requirements != null)
        {
            foreach (var requirement in requirements)
            {
                if (!requirement.IsRequirementsMet())
                {
                    return;
                }
            }
        }

        networkObject.SendRPC(RPC_SERVER_SPAWN_MISSION_ITEMS, RPCRecievers.Server);
    }

    private void ServerSpawnMissionItems(HawkNetReader reader, HawkRPCInfo info)
    {
        // Ignored on anything but the server, so only the server spawns.
        if (!networkObject.IsServer())
        {
            return;
        }

        if (spawnItemsDatas != null)
        {
            foreach (var spawnItemData in spawnItemsDatas)
            {
                spawnItemData.TrySpawn();
            }
        }
    }
}
