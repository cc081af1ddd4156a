using UnityEngine;

/// <summary>
/// A bus stop in the world: a player with nowhere else to respawn comes back at the closest one.
/// </summary>
[DisallowMultipleComponent]
public class BusStop : MonoBehaviour
{
    [SerializeField]
    private PlayerCharacterSpawnPoint spawnPoint;

    private void Awake()
    {
        if (!spawnPoint)
        {
            spawnPoint = GetComponentInChildren<PlayerCharacterSpawnPoint>();
        }
    }

    public PlayerCharacterSpawnPoint GetSpawnPoint()
    {
        return spawnPoint;
    }
}
