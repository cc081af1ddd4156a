using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Runs the road traffic on the server: keeps AI vehicles driving on the road nodes around the
/// players, simulates every assigned AI each physics step, and reuses vehicles that the world would
/// otherwise destroy or that have fallen far behind every player. Closest-node queries may come
/// from any thread.
/// </summary>
[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.ExistsInScene)]
public class TrafficManager : UnitySingleton<TrafficManager>
{
    private const float NodeRefreshInterval = 5f;
    /// <summary>
    /// Random nodes tried per spawn tick, so the cost stays flat however many nodes are loaded.
    /// </summary>
    private const int SpawnAttempts = 10;
    /// <summary>
    /// No vehicle spawns within this distance of another traffic vehicle.
    /// </summary>
    private const float SpawnClearance = 10f;
    /// <summary>
    /// An opposite node faces at least 120 degrees away from the given forward.
    /// </summary>
    private const float OppositeNodeDot = -0.5f;

    [SerializeField]
    private VehiclesScriptableObject genericVehiclesData;

    [SerializeField]
    private int maxTrafficCount = 20;

    [SerializeField, Tooltip("Vehicles spawn on nodes at least this far from every player, so none appear in view")]
    private float minSpawnDistance = 80f;

    [SerializeField, Tooltip("Vehicles spawn on nodes at most this far from the closest player")]
    private float maxSpawnDistance = 200f;

    [SerializeField, Tooltip("A vehicle farther than this from every player is moved to a new spawn node")]
    private float recycleDistance = 300f;

    [SerializeField]
    private float spawnInterval = 1f;

    private readonly List<PlayerVehicleRoadAI> assignedVehicles = new List<PlayerVehicleRoadAI>();
    private readonly List<PlayerVehicleRoadAI> avaliableVehicles = new List<PlayerVehicleRoadAI>();

    /// <summary>
    /// Replaced whole, never changed in place, so path searches on worker threads can read it.
    /// </summary>
    private volatile RoadNodeBase[] nodes = new RoadNodeBase[0];

    private float nodeRefreshTime = float.MinValue;
    private float spawnTime;
    private int pendingSpawns;

    public void Assign(PlayerVehicleRoadAI vehicleAI)
    {
        if (vehicleAI && !assignedVehicles.Contains(vehicleAI))
        {
            assignedVehicles.Add(vehicleAI);
        }
    }

    public void Unassign(PlayerVehicleRoadAI vehicleAI)
    {
        assignedVehicles.Remove(vehicleAI);
    }

    /// <summary>
    /// Keeps a vehicle the world was about to destroy for reuse: it is switched off until a new
    /// spawn node is found for it, and its AI unassigns itself as it is disabled.
    /// </summary>
    public void MakeAvaliable(PlayerVehicleRoadAI vehicleAI)
    {
        if (!vehicleAI || avaliableVehicles.Contains(vehicleAI))
        {
            return;
        }

        avaliableVehicles.Add(vehicleAI);

        PlayerVehicle playerVehicle = vehicleAI.GetPlayerVehicle();
        if (playerVehicle)
        {
            playerVehicle.ServerSetGameObjectActive(false);
        }
    }

    public void MakeUnavaliable(PlayerVehicleRoadAI vehicleAI)
    {
        avaliableVehicles.Remove(vehicleAI);
    }

    /// <summary>
    /// The number of AI vehicles driving now.
    /// </summary>
    public int GetTrafficCount()
    {
        return assignedVehicles.Count;
    }

    /// <summary>
    /// The road node closest to the position, or null when none is loaded. Safe on any thread.
    /// </summary>
    public RoadNodeBase GetClosestNode(Vector3 position)
    {
        RoadNodeBase[] currentNodes = nodes;
        RoadNodeBase closestNode = null;
        float closestDistanceSqr = float.MaxValue;

        for (int i = 0; i < currentNodes.Length; i++)
        {
            float distanceSqr = (currentNodes[i].GetPosition() - position).sqrMagnitude;
            if (distanceSqr < closestDistanceSqr)
            {
                closestDistanceSqr = distanceSqr;
                closestNode = currentNodes[i];
            }
        }

        return closestNode;
    }

    /// <summary>
    /// The node closest to the position among those facing against the given forward, i.e. the
    /// lane going the other way. Safe on any thread.
    /// </summary>
    public RoadNodeBase GetClosestOppisiteNode(Vector3 position, Vector3 forward)
    {
        RoadNodeBase[] currentNodes = nodes;
        RoadNodeBase closestNode = null;
        float closestDistanceSqr = float.MaxValue;

        for (int i = 0; i < currentNodes.Length; i++)
        {
            RoadNodeBase node = currentNodes[i];
            if (Vector3.Dot(node.GetForward(), forward) > OppositeNodeDot)
            {
                continue;
            }

            float distanceSqr = (node.GetPosition() - position).sqrMagnitude;
            if (distanceSqr < closestDistanceSqr)
            {
                closestDistanceSqr = distanceSqr;
                closestNode = node;
            }
        }

        return closestNode;
    }

    private static bool IsServer()
    {
        return HawkNetworkManager.InstanceExists && HawkNetworkManager.DefaultInstance.IsServer();
    }

    private void FixedUpdate()
    {
        if (!IsServer())
        {
            return;
        }

        // Every sensor batch is scheduled first so they all run together, then each AI reads its
        // own results and drives.
        for (int i = assignedVehicles.Count - 1; i >= 0; i--)
        {
            if (assignedVehicles[i])
            {
                assignedVehicles[i].StartCheckingSensors();
            }
        }

        for (int i = assignedVehicles.Count - 1; i >= 0; i--)
        {
            // An AI may leave the list while another drives.
            if (i < assignedVehicles.Count && assignedVehicles[i])
            {
                assignedVehicles[i].SimulateVehicle();
            }
        }
    }

    private void Update()
    {
        if (Time.time - nodeRefreshTime >= NodeRefreshInterval)
        {
            nodeRefreshTime = Time.time;
            RefreshNodes();
        }

        if (!IsServer() || Time.time - spawnTime < spawnInterval)
        {
            return;
        }

        spawnTime = Time.time;

        GameInstance gameInstance = UnitySingleton<GameInstance>.Instance;
        if (!gameInstance)
        {
            return;
        }

        List<PlayerController> playerControllers = gameInstance.GetPlayerControllers();
        RoadNodeBase node = FindSpawnNode(playerControllers);
        if (!node)
        {
            return;
        }

        if (assignedVehicles.Count + pendingSpawns < maxTrafficCount)
        {
            SpawnVehicle(node);
        }
        else
        {
            PlayerVehicleRoadAI farVehicle = FindFarVehicle(playerControllers);
            if (farVehicle)
            {
                PlaceVehicleOnNode(farVehicle, node);
            }
        }
    }

    /// <summary>
    /// Collects the loaded road nodes, leaving out the nodes that road rage puts on vehicles.
    /// </summary>
    private void RefreshNodes()
    {
        List<RoadNodeBase> roadNodes = new List<RoadNodeBase>(FindObjectsOfType<RoadNodeBase>());
        roadNodes.RemoveAll(x => x.GetComponentInParent<PlayerVehicle>());
        nodes = roadNodes.ToArray();
    }

    private RoadNodeBase FindSpawnNode(List<PlayerController> playerControllers)
    {
        RoadNodeBase[] currentNodes = nodes;
        if (currentNodes.Length == 0 || playerControllers == null || playerControllers.Count == 0)
        {
            return null;
        }

        for (int attempt = 0; attempt < SpawnAttempts; attempt++)
        {
            RoadNodeBase node = currentNodes[Random.Range(0, currentNodes.Length)];
            if (!node || !node.CanSpawnOnNode() || !node.CanMoveToNode() || !node.IsInsideLoadedWorld())
            {
                continue;
            }

            Vector3 position = node.GetPosition();
            float playerDistance = GetClosestPlayerDistance(position, playerControllers);
            if (playerDistance < minSpawnDistance || playerDistance > maxSpawnDistance || IsTrafficNear(position))
            {
                continue;
            }

            return node;
        }

        return null;
    }

    private static float GetClosestPlayerDistance(Vector3 position, List<PlayerController> playerControllers)
    {
        float closestDistance = float.MaxValue;
        for (int i = 0; i < playerControllers.Count; i++)
        {
            PlayerController playerController = playerControllers[i];
            Transform playerTransform = playerController ? playerController.GetPlayerTransform() : null;
            if (playerTransform)
            {
                closestDistance = Mathf.Min(closestDistance, Vector3.Distance(position, playerTransform.position));
            }
        }

        return closestDistance;
    }

    private bool IsTrafficNear(Vector3 position)
    {
        for (int i = 0; i < assignedVehicles.Count; i++)
        {
            if (assignedVehicles[i] && (assignedVehicles[i].transform.position - position).sqrMagnitude < SpawnClearance * SpawnClearance)
            {
                return true;
            }
        }

        return false;
    }

    private PlayerVehicleRoadAI FindFarVehicle(List<PlayerController> playerControllers)
    {
        for (int i = 0; i < assignedVehicles.Count; i++)
        {
            PlayerVehicleRoadAI vehicleAI = assignedVehicles[i];
            if (vehicleAI && GetClosestPlayerDistance(vehicleAI.transform.position, playerControllers) > recycleDistance)
            {
                return vehicleAI;
            }
        }

        return null;
    }

    /// <summary>
    /// Puts a kept vehicle on the node, else spawns a new one from the node's vehicles.
    /// </summary>
    private void SpawnVehicle(RoadNodeBase node)
    {
        while (avaliableVehicles.Count > 0)
        {
            PlayerVehicleRoadAI vehicleAI = avaliableVehicles[avaliableVehicles.Count - 1];
            avaliableVehicles.RemoveAt(avaliableVehicles.Count - 1);

            if (vehicleAI && vehicleAI.GetPlayerVehicle())
            {
                PlaceVehicleOnNode(vehicleAI, node);
                return;
            }
        }

        // Only road vehicles can be driven by the road AI.
        PlayerVehicle prefab = node.GetSpawnableVehiclePrefab(genericVehiclesData);
        if (!(prefab is PlayerVehicleRoad))
        {
            return;
        }

        pendingSpawns++;
        NetworkPrefab.SpawnNetworkPrefab(prefab.gameObject, (HawkNetworkBehaviour networkBehaviour) =>
        {
            pendingSpawns--;

            if (!networkBehaviour || !node)
            {
                return;
            }

            PlayerVehicleRoadAI vehicleAI = networkBehaviour.GetComponent<PlayerVehicleRoadAI>();
            if (!vehicleAI)
            {
                // The AI assigns itself here as it is enabled.
                vehicleAI = networkBehaviour.gameObject.AddComponent<PlayerVehicleRoadAI>();
            }

            vehicleAI.SetTargetNode(GetTargetNode(node));
        }, node.GetPosition(), GetNodeRotation(node));
    }

    private void PlaceVehicleOnNode(PlayerVehicleRoadAI vehicleAI, RoadNodeBase node)
    {
        PlayerVehicle playerVehicle = vehicleAI.GetPlayerVehicle();
        Vector3 position = node.GetPosition();
        Quaternion rotation = GetNodeRotation(node);

        playerVehicle.transform.SetPositionAndRotation(position, rotation);

        PlayerVehicleMovement movement = playerVehicle.GetVehicleMovementBase();
        Rigidbody rigidbody = movement ? movement.GetRigidbody() : null;
        if (rigidbody)
        {
            rigidbody.position = position;
            rigidbody.rotation = rotation;
            rigidbody.velocity = Vector3.zero;
            rigidbody.angularVelocity = Vector3.zero;
        }

        vehicleAI.SetTargetNode(GetTargetNode(node));

        // A kept vehicle is switched back on, and its AI assigns itself again.
        playerVehicle.ServerSetGameObjectActive(true);
    }

    private static RoadNodeBase GetTargetNode(RoadNodeBase node)
    {
        RoadNodeBase nextNode = node.GetNextNode();
        return nextNode ? nextNode : node;
    }

    private static Quaternion GetNodeRotation(RoadNodeBase node)
    {
        Vector3 forward = node.GetForward();
        return forward.sqrMagnitude > 0f ? Quaternion.LookRotation(forward, Vector3.up) : Quaternion.identity;
    }
}
