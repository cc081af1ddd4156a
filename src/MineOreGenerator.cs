/*
 * Spawns mine rocks at random on the server when the network starts. Each child transform of this
 * object is a possible location. For each location the oreGens entries are tried in order, each
 * with a percent chance. The first that succeeds spawns its MineBreakableOre prefab there, moved
 * to that location's scene and parented under it.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent]
public class MineOreGenerator : HawkNetworkBehaviour
{
    [SerializeField]
    private MineOreGen[] oreGens;

    private List<Transform> oreLocations = new List<Transform>();

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        if (networkObject.IsServer())
        {
            Generate();
        }
    }

    private void Generate()
    {
        if (oreGens == null)
        {
            return;
        }
        // Filled only once. GetComponentsInChildren also returns this object's own transform,
        // which is removed next.
        if (oreLocations.Count == 0)
        {
            oreLocations.AddRange(GetComponentsInChildren<Transform>());
        }
        oreLocations.Remove(base.transform);
        foreach (Transform oreLocation in oreLocations)
        {
            for (int i = 0; i < oreGens.Length; i++)
            {
                // chance is a percentage: 25 gives threshold 0.75, so Random.value >= 0.75
                // succeeds about 25% of the time.
                float threshold = 1f - oreGens[i].chance / 100f;
                if (UnityEngine.Random.value >= threshold)
                {
                    SpawnOre(oreGens[i].orePrefab, oreLocation);
                    // Only one ore per location. Later entries are tried only when earlier ones
                    // fail, so their real chance is lower than their own percentage.
                    break;
                }
            }
        }
    }

    private void SpawnOre(MineBreakableOre orePrefab, Transform spawnTransform)
    {
        NetworkPrefab.SpawnNetworkPrefab(orePrefab.gameObject, delegate (HawkNetworkBehaviour networkBehaviour)
        {
            if (networkBehaviour)
            {
                // The spawned rock is moved into the location's scene before parenting, so it
                // lives and unloads with that scene.
                SceneManager.MoveGameObjectToScene(networkBehaviour.gameObject, spawnTransform.gameObject.scene);
                networkBehaviour.gameObject.transform.parent = spawnTransform;
            }
        }, spawnTransform.position, spawnTransform.rotation);
    }
}
