/*
 * Runs a house-demolition job. The server puts the assigned house into destruction mode, hooks
 * every destructable part and spawns tools one at a time. Each destructed part checks whether the
 * whole house is done and, if it is, completes the job and pays a fixed money reward. When the
 * server's copy is destroyed, the hooks are removed and the spawned tools vanish.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class ConstructionDestructionJobMission : ConstructionBaseJobMission
{
    [SerializeField]
    private int money = 30;

    [SerializeField]
    private AssetReference[] destructToolPrefabs = null;
    [SerializeField]
    private Transform[] desturctToolSpawns = null;

    private ConstructionDestructionJobInformation jobInformation = new ConstructionDestructionJobInformation();

    private List<HawkNetworkBehaviour> spawnedTools = new List<HawkNetworkBehaviour>();

    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        base.StartJob(jobDispensor, controllers);
        // Without a house no tools spawn, and the job fails at once.
        if(house)
        {
            SetupHouse();
            StartCoroutine(SpawnTools());
        }
        else
        {
            ServerJobFailed("No House");
        }
    }

    protected override void OnHouseAssigned(ConstructionHouse house)
    {
        base.OnHouseAssigned(house);
        if(networkObject.IsServer())
        {
            house.ServerSetCurrentMode(ConstructionHouseMode.Destruction);
        }
    }

    private IEnumerator SpawnTools()
    {
        // Two more tools than players: 3 players get 5 tools, cycled over the spawn points and
        // prefabs by index.
        int spawnToolsCount = controllersOnJob.Count + 2;
        if (desturctToolSpawns != null && destructToolPrefabs != null)
        {
            for (int i = 0; i < spawnToolsCount; i++)
            {
                Transform spawn = desturctToolSpawns[i % desturctToolSpawns.Length];
                AssetReference prefab = destructToolPrefabs[i % destructToolPrefabs.Length];
                if (spawn)
                {
                    bool bSpawned = false;
                    NetworkPrefab.SpawnNetworkPrefab(prefab, spawnedTool =>
                    {
                        // The flag is set before the null check, so the wait ends even when the
                        // spawn returns nothing.
                        bSpawned = true;
                        if (spawnedTool)
                        {
                            // A tool that arrives after this mission was destroyed is vanished
                            // instead of tracked.
                            if(this && gameObject)
                            {
                                spawnedTools.Add(spawnedTool);
                            }
                            else
                            {
                                VanishComponent.VanishAndDestroy(spawnedTool.gameObject);
                            }
                        }
                    }, spawn.position, spawn.rotation);
                    // Tools spawn one at a time, each waiting for its callback.
                    yield return new WaitUntil(() => bSpawned);
                }
            }
        }
    }

    private void DestroyAllTools()
    {
        for(int i = 0; i < spawnedTools.Count; i++)
        {
            if(spawnedTools[i])
            {
                VanishComponent.VanishAndDestroy(spawnedTools[i].gameObject);
            }
        }
        spawnedTools.Clear();
    }

    private void SetupHouse()
    {
        if(house)
        {
            ConstructionDestructable[] destructables = house.GetConstructionDestructables();
            foreach(ConstructionDestructable destructable in destructables)
            {
                destructable.onDestructed += OnDestructableDestructed;
                // Registers IsNotDestructableOverride, which returns false, on each destructable
                // while the job runs.
                destructable.isNotDestructableOverride.AddCallback(IsNotDestructableOverride);
            }
        }
    }

    private void UnsetupHouse()
    {
        if (house)
        {
            ConstructionDestructable[] destructables = house.GetConstructionDestructables();
            foreach (ConstructionDestructable destructable in destructables)
            {
                destructable.onDestructed -= OnDestructableDestructed;
                destructable.isNotDestructableOverride.RemoveCallback(IsNotDestructableOverride);
            }
        }
    }

    private void OnDestructableDestructed(ConstructionDestructable destructable)
    {
        // Each destructed part triggers this check, but only the house reporting that destruction
        // is complete finishes the job.
        if(house && house.IsDestructionComplete())
        {
            ServerJobCompleted();
        }
    }

    public override void ServerJobCompleted(PlayerController playerController)
    {
        base.ServerJobCompleted(playerController);
        UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, money);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Only the server unhooks the destructables and removes the tools.
        if (networkObject != null && networkObject.IsServer())
        {
            UnsetupHouse();
            DestroyAllTools();
        }
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }

    private bool IsNotDestructableOverride()
    {
        return false;
    }
}
