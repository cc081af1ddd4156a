/*
 * Runs a treasure-hunting job on the server: StartJob picks a flat terrain spot by raycasting into
 * random area bounds, then spawns a networked dig spot there and metal detectors for the players.
 * The job completes when the spot reports it was dug. SetTreasureSettings then either refunds the
 * cost when no spot was found, or fills the spot with one artifact by chance or else money bags
 * whose total reaches a random multiple of the cost. The spot's network ID reaches clients through
 * TreasureJobInformation so each client can show or hide it. OnDestroy removes spawned objects
 * with the mission.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using static TreasureSpot;

/// <summary>
/// Holds the money bag prefabs that share one money value; GetSortedTreasure builds and orders
/// these groups.
/// </summary>
public class TreasureMoneySort
{
    public int money;
    public List<MoneyBag> prefabs = new List<MoneyBag>();
}

public class TreasureJobInformation : IHawkMessage
{
    public TreasureSpot treasureSpotInstance;

    /// <summary>
    /// Reads a presence flag and then resolves the network ID to a TreasureSpot; another behaviour
    /// type yields null, and a false flag leaves the field unchanged.
    /// </summary>
    public void Deserialize(HawkNetReader reader)
    {
        if (reader.ReadBoolean())
        {
            treasureSpotInstance = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32()) as TreasureSpot;
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(treasureSpotInstance != null);
        if (treasureSpotInstance != null)
        {
            writer.Write(treasureSpotInstance.networkObject.GetNetworkID());
        }
    }
}

public class TreasureJobMission : JobMission
{
    [SerializeField]
    private TreasureSpot treasureSpotPrefab;
    [SerializeField]
    private BoxBounds[] treasureAreaBounds;
    [SerializeField]
    private GameObject metalDetectorPrefab;
    [SerializeField]
    private MuseumArtifact[] artifactPrefabs;
    [SerializeField]
    private MoneyBag[] treasurePrefabs;
    [SerializeField]
    private Transform[] metalDetectorSpawnTransforms;

    /// <summary>
    /// A single message instance, filled when the spot spawns and returned as it is by
    /// GetJobInformationMessage.
    /// </summary>
    private TreasureJobInformation jobInformation = new TreasureJobInformation();
    private List<HawkNetworkBehaviour> destroyOnExit = new List<HawkNetworkBehaviour>();

    /// <summary>
    /// Set when no spot was found, so SetTreasureSettings returns the cost instead of creating
    /// rewards.
    /// </summary>
    private bool bRefundPlayer = false;
    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        base.StartJob(jobDispensor, controllers);

        Vector3 treasureSpot;
        if (GetValidSpot(out treasureSpot))
        {
            // The spawn callback stores the spot for clients and subscribes OnDug, which is what
            // ends the job successfully.
            NetworkPrefab.SpawnNetworkPrefab(treasureSpotPrefab.gameObject, (x) =>
            {
                TreasureSpot treasureSpotScript = x as TreasureSpot;
                if (treasureSpotScript)
                {
                    jobInformation.treasureSpotInstance = treasureSpotScript;
                    treasureSpotScript.onDug += OnDug;
                }
            }, treasureSpot, null, null, false);

            if (metalDetectorPrefab)
            {
                if (metalDetectorSpawnTransforms != null && metalDetectorSpawnTransforms.Length > 0)
                {
                    for (int i = 0; i < controllers.Count; i++)
                    {
                        if (controllers[i])
                        {
                            // Spawn transforms are reused in turn; with three players and two
                            // transforms, players get transforms 0, 1 and 0.
                            Transform spawnTransform = metalDetectorSpawnTransforms[i % metalDetectorSpawnTransforms.Length];
                            if (spawnTransform)
                            {
                                NetworkPrefab.SpawnNetworkPrefab(metalDetectorPrefab, (x) => 
                                {
                                    // If the mission object is already gone when the spawn
                                    // completes, the detector is destroyed at once; otherwise it
                                    // is kept for cleanup.
                                    if (gameObject)
                                    {
                                        destroyOnExit.Add(x);
                                    }
                                    else
                                    {
                                        x.networkObject.Destroy();
                                    }
                                }, spawnTransform.position, spawnTransform.rotation);
                            }
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < controllers.Count; i++)
                    {
                        PlayerController controller = controllers[i];
                        if (controller)
                        {
                            Transform playerTransform = controller.GetPlayerTransform();
                            if (playerTransform)
                            {
                                // Without spawn transforms, each detector appears one unit above
                                // its player.
                                NetworkPrefab.SpawnNetworkPrefab(metalDetectorPrefab, (x) =>
                                {
                                    if (gameObject)
                                    {
                                        destroyOnExit.Add(x);
                                    }
                                    else
                                    {
                                        x.networkObject.Destroy();
                                    }
                                }, playerTransform.position + Vector3.up);
                            }
                        }
                    }
                }
            }
        }
        else
        {
            bRefundPlayer = true;
            ServerJobFailed("Could not get a valid spot to spawn the treasure");
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (jobInformation.treasureSpotInstance)
        {
            jobInformation.treasureSpotInstance.networkObject.Destroy();
        }
        for (int i = 0; i < destroyOnExit.Count; i++)
        {
            if (destroyOnExit[i])
            {
                destroyOnExit[i].networkObject.Destroy();
            }
        }
    }

    private void OnDug()
    {
        // Only the server completes the job; on clients the dug event does nothing here.
        if (networkObject != null && networkObject.IsServer())
        {
            ServerJobCompleted();
        }
    }

    private bool GetValidSpot(out Vector3 validSpot)
    {
        int tries = 0;
        validSpot = Vector3.zero;

        // The post-increment test allows 101 attempts, with tries holding 0 through 100 at each
        // check.
        while (tries++ <= 100)
        {
            int randomBoundIndex = UnityEngine.Random.Range(0, treasureAreaBounds.Length);
            BoxBounds bounds = treasureAreaBounds[randomBoundIndex];
            if (bounds)
            {
                Vector3 randomPoint = bounds.GetRandomPointInside();
                randomPoint.y = 100000;
                if (CheckPoint(randomPoint, out validSpot))
                {
                    bool bSuccessfulFirstCheck = true;
                    Vector3 tempHitPoint;
                    // Four more probes, half a unit away diagonally, must also pass, so the ground
                    // holds across a 1 by 1 square; validSpot keeps the centre's hit point.
                    bSuccessfulFirstCheck &= CheckPoint(randomPoint + new Vector3(0.5f, 0, 0.5f), out tempHitPoint);
                    bSuccessfulFirstCheck &= CheckPoint(randomPoint + new Vector3(-0.5f, 0, 0.5f), out tempHitPoint);
                    bSuccessfulFirstCheck &= CheckPoint(randomPoint + new Vector3(0.5f, 0, -0.5f), out tempHitPoint);
                    bSuccessfulFirstCheck &= CheckPoint(randomPoint + new Vector3(-0.5f, 0, -0.5f), out tempHitPoint);

                    if (bSuccessfulFirstCheck)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Tests the column at the point's x and z with two rays cast straight down from height 100000.
    /// </summary>
    private bool CheckPoint(Vector3 point, out Vector3 validPoint)
    {
        int layerMask = LayerMask.GetMask("Terrain", "Building", "World", "Water", "WaterCollide", "MeshDisplacement", "Road", "Default");
        int validLayer = LayerMask.GetMask("Terrain", "MeshDisplacement");
        point.y = 100000f;
        validPoint = Vector3.zero;
        // This ray includes triggers, so if a house or water collider is hit first, the spot is
        // rejected even above valid terrain.
        if (Physics.Raycast(point, -Vector3.up, out RaycastHit hit, float.MaxValue, layerMask, QueryTriggerInteraction.Collide))
        {
            BuyableHouse buyableHouse = hit.collider.GetComponentElseParent<BuyableHouse>();
            if (buyableHouse)
            {
                return false;
            }

            Water water = hit.collider.GetComponentElseParent<Water>();
            if (water)
            {
                return false;
            }
        }

        // This ray ignores triggers and needs the nearest solid hit on Terrain or MeshDisplacement
        // with a normal within about 45.6 degrees of up; a 30 degree slope gives 0.87 and passes,
        // while 50 degrees gives 0.64 and fails.
        if (Physics.Raycast(point, -Vector3.up, out hit, float.MaxValue, layerMask, QueryTriggerInteraction.Ignore) &&
            (1 << hit.collider.gameObject.layer & validLayer) != 0 &&
            Vector3.Dot(Vector3.up, hit.normal) >= 0.7f)
        {
            validPoint = hit.point;
            return true;
        }

        return false;
    }

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        // If this client does not yet know the spot, it requests the job information instead of
        // showing anything.
        if (jobInformation.treasureSpotInstance)
        {
            jobInformation.treasureSpotInstance.Show(playerController);
        }
        else
        {
            ClientRequestJobInformation(playerController);
        }
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);
        if (jobInformation.treasureSpotInstance)
        {
            jobInformation.treasureSpotInstance.Hide(playerController);
        }
    }

    /// <summary>
    /// Runs after StartJob: the radius goes to the spot, then the cost is either passed to the
    /// initiator's employment or turned into rewards.
    /// </summary>
    public void SetTreasureSettings(TreasureDifficulty treasureDifficulty, TreasureDifficultySettings settings)
    {
        if (jobInformation.treasureSpotInstance)
        {
            jobInformation.treasureSpotInstance.SetTreasureRadius(settings.detectionRadius);
        }

        if (bRefundPlayer)
        {
            if (initiatorController)
            {
                PlayerControllerEmployment employment = initiatorController.GetPlayerControllerEmployment();
                if (employment)
                {
                    employment.UpdateMoney(settings.cost);
                }
            }
        }
        else
        {
            PopulateTreasure(jobInformation.treasureSpotInstance, treasureDifficulty, settings);
        }
    }

    private List<TreasureMoneySort> GetSortedTreasure()
    {
        List<TreasureMoneySort> treasureMoneySorts = new List<TreasureMoneySort>();

        for (int i = 0; i < treasurePrefabs.Length; i++)
        {
            MoneyBag moneyBag = treasurePrefabs[i];
            if (moneyBag)
            {
                TreasureMoneySort currentMoneyTreasure = null;
                for (int j = 0; j < treasureMoneySorts.Count; j++)
                {
                    if (treasureMoneySorts[j].money == moneyBag.GetMoney())
                    {
                        currentMoneyTreasure = treasureMoneySorts[j];
                    }
                }

                if (currentMoneyTreasure == null)
                {
                    currentMoneyTreasure = new TreasureMoneySort();
                    currentMoneyTreasure.money = moneyBag.GetMoney();
                    treasureMoneySorts.Add(currentMoneyTreasure);
                }

                if (currentMoneyTreasure != null)
                {
                    currentMoneyTreasure.prefabs.Add(moneyBag);
                }
            }
        }

        // Swapping whenever entry i is smaller than entry j, across all pairs, leaves the list
        // ascending; 50, 20, 100 ends as 20, 50, 100.
        for (int i = 0; i < treasureMoneySorts.Count; i++)
        {
            for (int j = 0; j < treasureMoneySorts.Count; j++)
            {
                if (treasureMoneySorts[i].money < treasureMoneySorts[j].money)
                {
                    TreasureMoneySort temp = treasureMoneySorts[i];
                    treasureMoneySorts[i] = treasureMoneySorts[j];
                    treasureMoneySorts[j] = temp;
                }
            }
        }

        return treasureMoneySorts;
    }

    private void PopulateTreasure(TreasureSpot treasureSpot, TreasureDifficulty treasureDifficulty, TreasureDifficultySettings settings)
    {
        if (!treasureSpot)
        {
            return;
        }

        // With probability artifactChance, one artifact replaces all money; if the chosen artifact
        // has no DynamicObject, money rewards are used instead.
        if(UnityEngine.Random.value <= settings.artifactChance && artifactPrefabs != null && artifactPrefabs.Length > 0)
        {
            int randomArtifactIndex = UnityEngine.Random.Range(0, artifactPrefabs.Length);
            MuseumArtifact randomArtifact = artifactPrefabs[randomArtifactIndex];
            if (randomArtifact)
            {
                TreasureDugReward[] artifactRewards = new TreasureDugReward[1];
                TreasureDugReward reward = new TreasureDugReward();
                reward.dynamicObjectPrefab = randomArtifact.GetComponent<DynamicObject>();
                if (reward.dynamicObjectPrefab)
                {
                    artifactRewards[0] = reward;
                    treasureSpot.SetRewards(artifactRewards);
                    return;
                }
            }
        }


        List<TreasureMoneySort> moneySorts = GetSortedTreasure();

        // The money target is the cost times a random factor from 1.2 to 2.5; a cost of 100 with
        // factor 1.5 gives 150.
        float treasureMultiplier = UnityEngine.Random.Range(1.2f, 2.5f);
        int treasureCost = (int)(settings.cost * treasureMultiplier);

        List<TreasureDugReward> rewards = new List<TreasureDugReward>();
        if (moneySorts != null && moneySorts.Count > 0)
        {
            int currentAmount = treasureCost;
            // Each pass takes the largest bag that fits what remains. When none fits,
            // treasurePrefabs[0] is used, or the cheapest bag if that slot is empty, which can
            // overshoot. For example, with 30 left and bags
            // of 50 and 20, the pass takes 20. With 10 left, it falls back.
            while (currentAmount > 0)
            {
                // The search starts at the last group because the list is ascending, so the most
                // valuable bag is tried first.
                int moneySortIndex = moneySorts.Count - 1;

                MoneyBag randomMoneyBag = null;
                while (moneySortIndex >= 0 && randomMoneyBag == null)
                {
                    TreasureMoneySort treasureEntry = moneySorts[moneySortIndex];
                    if (treasureEntry.money <= currentAmount)
                    {
                        randomMoneyBag = treasureEntry.prefabs[UnityEngine.Random.Range(0, treasureEntry.prefabs.Count)];
                    }
                    --moneySortIndex;
                }

                if (randomMoneyBag == null)
                {
                    randomMoneyBag = treasurePrefabs[0] ? treasurePrefabs[0] : moneySorts[0].prefabs[0];
                }

                if (randomMoneyBag != null)
                {
                    // For 150 with bags of 100 and 50, the loop takes 100, then 50, and stops at
                    // 0; a fallback bag can push the amount below zero.
                    currentAmount -= randomMoneyBag.GetMoney();
                    TreasureDugReward reward = new TreasureDugReward();
                    reward.dynamicObjectPrefab = randomMoneyBag.GetComponent<DynamicObject>();
                    rewards.Add(reward);
                }
            }
        }
        // With no money groups, the spot receives an empty reward array.
        treasureSpot.SetRewards(rewards.ToArray());
    }

    /// <summary>
    /// Returns the shared instance, so clients receive whatever spot it holds when it is sent.
    /// </summary>
    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }
}
