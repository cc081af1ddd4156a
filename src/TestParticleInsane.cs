using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Stress test that spawns one particle prefab on the ground every frame, or 500 on the frame G is
/// pressed.
/// </summary>
public class TestParticleInsane : MonoBehaviour
{
    [SerializeField]
    private GameObject[] particlesPrefabs;
    [SerializeField]
    private BoxBounds spawnArea;

    List<GameObject> spawned = new List<GameObject>();

    private void Start()
    {

    }

    private void Update()
    {
        int spawnCount = 1;
        if (Input.GetKeyDown(KeyCode.G))
        {
            spawnCount = 500;
        }

        // Holding H destroys the oldest spawn, one per frame.
        if (Input.GetKey(KeyCode.H) && spawned.Count > 0)
        {
            Destroy(spawned[0].gameObject);
            spawned.RemoveAt(0);
        }

        for (int i = 0; i < spawnCount; i++)
        {
            // The prefab array must not be empty. An empty array gives index 0, which throws.
            int index = Random.Range(0, particlesPrefabs.Length);
            var particlesPrefab = particlesPrefabs[index];
            if (particlesPrefab)
            {
                Vector3 spawnPos = spawnArea.GetRandomPointInside();
                // Casting down from high above places the spawn on the highest Default-layer
                // surface.
                spawnPos.y = 100_000f;

                if (Physics.Raycast(spawnPos, Vector3.down, out RaycastHit hit, 100000f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                {
                    spawnPos = hit.point;

                    GameObject spawnedParticles = GameObject.Instantiate(particlesPrefab, spawnPos, Quaternion.identity);

                    //need to do HNB fake initialize to avoid stutter of the server creating these on the first tick sometimes for some reason
                    HawkNetworkBehaviour[] hnbs = spawnedParticles.GetComponentsInChildren<HawkNetworkBehaviour>();
                    foreach (var hnb in hnbs)
                    {
                        hnb.FakeInitialize();
                    }

                    //for performance do not need to do more than one player because client syncing particles
                    ParticleSystem[] particleSystems = spawnedParticles.GetComponentsInChildren<ParticleSystem>();
                    for (int j = 0; j < particleSystems.Length; j++)
                    {
                        ParticleSystem.MainModule main = particleSystems[j].main;
                        main.loop = true;
                        particleSystems[j].Play();
                    }

                    //also doing a network animator might just do the last synced animation but then it would also sync on the client delay but only for one so ehhhhhhhhhhhh
                    spawned.Add(spawnedParticles);
                }
            }
        }

        // Clears everything once 1000 spawns exist, so the count stays bounded.
        if (spawned.Count >= 1000)
        {
            for (int i = 0; i < spawned.Count; i++)
            {
                Destroy(spawned[i].gameObject);
            }
            spawned.Clear();
        }
    }
}
