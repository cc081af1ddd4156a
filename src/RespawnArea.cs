using System;
using UnityEngine;

/// <summary>
/// Server-side trigger that sends a player back to the nearest listed spawn point, or to the
/// gamemode default when none is usable.
/// </summary>
[DisallowMultipleComponent]
public class RespawnArea : MonoBehaviour
{
    public Action<PlayerController> onServerRespawned;

    public Action<PlayerController> onServerRespawnedUsingSpawnPoint;

    [SerializeField]
    private ColliderTriggerEvent colliderTriggerEvent;

    [SerializeField]
    private PlayerCharacterSpawnPoint[] spawnPoints;

    [SerializeField]
    private PredicateComponent[] enabledPredicates;

    public HawkFuncBool<PlayerCharacter> shouldRespawn = new HawkFuncBool<PlayerCharacter>();

    // Start is called before the first frame update
    private void Start()
    {
        if (colliderTriggerEvent)
        {
            colliderTriggerEvent.onTriggerEnter.AddListener(OnTriggerEventTriggered);
        }
    }

    private void OnTriggerEventTriggered(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // only in server mode
        if (!HawkNetworking.HawkNetworkManager.DefaultInstance.IsServer())
        {
            return;
        }

        PlayerCharacter playerCharacter = collider.GetComponentElseParent<PlayerCharacter>();

        if (playerCharacter && playerCharacter.gameObject.activeInHierarchy)
        {
            OnPlayerCharacterEntered(playerCharacter);
        }
    }

    private void OnPlayerCharacterEntered(PlayerCharacter playerCharacter)
    {
        // Every predicate must be true; one false predicate cancels the respawn.
        if (enabledPredicates != null)
        {
            foreach (var predicate in enabledPredicates)
            {
                if (!predicate.IsTrue())
                {
                    return;
                }
            }
        }

        if (!shouldRespawn.Invoke(playerCharacter))
        {
            return;
        }

        PlayerCharacterSpawnPoint closestSpawnPoint = null;

        // Squared distances are compared, which keeps the same order as true distance without a
        // square root.
        float closestDst = float.MaxValue;

        Vector3 playerPosition = playerCharacter.GetPlayerPosition();

        for (int i = 0; i < spawnPoints.Length; ++i)
        {
            var spawnPoint = spawnPoints[i];

            if (spawnPoint && spawnPoint.GetSpawnTransform())
            {
                float sqrdst = (playerPosition - spawnPoint.GetSpawnTransform().position).sqrMagnitude;

                // On equal distance the later spawn point in the array wins.
                if (sqrdst <= closestDst)
                {
                    closestDst = sqrdst;
                    closestSpawnPoint = spawnPoint;
                }
            }
        }

        // a more static modular approach to this would be to get the gamemode that was used to start the game, instead of using static game instance.
        BaseGamemode baseGamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();

        if (baseGamemode)
        {
            // respawn using local spawnpoints
            if (closestSpawnPoint)
            {
                baseGamemode.RespawnPlayerCharacter(playerCharacter.GetPlayerController(), closestSpawnPoint, true);
                onServerRespawnedUsingSpawnPoint?.Invoke(playerCharacter.GetPlayerController());
            }
            // respawn using the game instance spawnpoint
            else
            {
                // An index of -1 is passed when no local spawn point is usable.
                baseGamemode.RespawnPlayerCharacter(playerCharacter.GetPlayerController(), -1);
            }

            onServerRespawned?.Invoke(playerCharacter.GetPlayerController());

            //need to disable player character so client won't interpolate to the respawn location before it sends off the fall screen message
            playerCharacter.gameObject.SetActive(false);
        }
    }
}
