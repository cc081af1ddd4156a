/*
 * Spawns propPrefab as a network prefab at this transform's position and rotation every
 * spawnInterval seconds, only on the server and only while SetRunning has enabled it. Each spawned
 * object is passed to onPropSpawned.
 */
using System;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class PropDispenser : MonoBehaviour
{
    public Action<GameObject> onPropSpawned;
    
    [SerializeField]
    private GameObject propPrefab;
    [SerializeField]
    private float spawnInterval = 5f;
    
    private HawkNetworkManager networkManager;
    
    private bool bRunning;
    /// <summary>
    /// Time of the last spawn; it starts at zero, so once running the first spawn fires as soon as
    /// Time.time reaches spawnInterval.
    /// </summary>
    private float time;

    private void Awake()
    {
        // Looked up once; if no default instance exists at Awake, Update never spawns.
        networkManager = HawkNetworkManager.DefaultInstance;
    }
    
    private void Update()
    {
        if (!bRunning || !networkManager || !networkManager.IsServer())
        {
            return;
        }
        
        if (Time.time - time >= spawnInterval)
        {
            // Reset to the current time instead of being advanced by the interval: with an
            // interval of 5, a spawn on the frame at 5.02 s makes the next one due at 10.02 s.
            time = Time.time;
            NetworkPrefab.SpawnNetworkPrefab(
                propPrefab,
                (spawnedBehaviour) =>
                {
                    // The spawn callback skips a null behaviour, so listeners only receive real
                    // objects.
                    if (spawnedBehaviour)
                    {
                        onPropSpawned?.Invoke(spawnedBehaviour.gameObject);
                    }
                },
                transform.position,
                transform.rotation);
        }
    }
    
    public void SetRunning(bool bRunning)
    {
        this.bRunning = bRunning;
    }
}
