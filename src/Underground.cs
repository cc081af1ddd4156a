using UnityEngine;

public class Underground : MonoBehaviour
{
    [SerializeField]
    private Transform[] trainSpawnPoints;

    [SerializeField]
    private PlayerTrain trainPrefab;

    private WobblyPlayerCharacterTrigger characterTrigger = default;
    private PlayerTrain activeTrain = default;

    private void Awake()
    {
        characterTrigger = GetComponent<WobblyPlayerCharacterTrigger>();
        if(characterTrigger)
        {
            characterTrigger.onServerFirstPlayerEnter += OnServerFirstPlayerEnter;
            // Registered on the last-exit event, so the train is removed once every player has
            // left.
            characterTrigger.onServerLastPlayerExit += OnServerLastPlayerExit;
        }
    }

    /// <summary>
    /// Spawns at most one train. With a reference transform, picks the closest spawn point;
    /// otherwise picks one at random.
    /// </summary>
    private void SpawnTrain(Transform nearTransform = null)
    {
        //Exit if the train already exists
        if (activeTrain)
        {
            return;
        }

        Transform spawnTransform = null;
        if (nearTransform)
        {
            float lastDistance = float.MaxValue;
            foreach (Transform transform in trainSpawnPoints)
            {
                //Get the distance from where we want to spawn at, i.e charactertransform
                float distance = Vector3.Distance(transform.position, nearTransform.transform.position);
                // Uses <= so on equal distances the later spawn point in the array wins.
                if (distance <= lastDistance)
                {
                    lastDistance = distance;
                    spawnTransform = transform;
                }
            }
        }
        else
        {
            // Random.Range with ints excludes the upper bound, so the index stays within the
            // array.
            int index = Random.Range(0, trainSpawnPoints.Length);
            spawnTransform = trainSpawnPoints[index];
        }

        //If the spawnTransform isn't null then spawn the train at the transform
        if (spawnTransform)
        {
            // activeTrain is only set when the spawn callback runs, so a second call before that
            // can spawn a second train.
            NetworkPrefab.SpawnNetworkPrefab(trainPrefab.gameObject, (hawkNetworkBehaviour) =>
            {
                activeTrain = hawkNetworkBehaviour as PlayerTrain;
            }, spawnTransform.position, spawnTransform.rotation);
        }
    }

    private void DestroyTrain()
    {
        if (activeTrain && activeTrain.networkObject != null) { activeTrain.networkObject.Destroy(); }
    }

    private void OnServerFirstPlayerEnter(PlayerCharacter playerCharacter)
    {
        //Spawn a train if a player enters and no train has been spawned before
        if(playerCharacter.GetPlayerTransform())
        {
            SpawnTrain(playerCharacter.GetPlayerTransform());
        }
    }

    private void OnServerLastPlayerExit(PlayerCharacter playerCharacter)
    {
        //Attempt to destroy train, if all players have left the zone
        DestroyTrain();
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.yellow;
        foreach (Transform transform in trainSpawnPoints)
        {
            Gizmos.DrawWireCube(transform.position + (Vector3.up * 0.5f), Vector3.one);
        }
    }
}
