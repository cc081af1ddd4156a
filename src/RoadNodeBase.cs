/*
 * Abstract base for road nodes; subclasses choose the successor through GetNextNode. Awake caches
 * the parent Road and the transform's position and forward, so GetPosition and GetForward return
 * those snapshots rather than the live transform. The class also picks random vehicle prefabs for
 * spawning and reports whether the node's chunk is loaded.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class RoadNodeBase : MonoBehaviour
{
    public const float ApproximatelyDistance = 6f;

    /// <summary>
    /// Square of ApproximatelyDistance (6 × 6).
    /// </summary>
    public const float ApproximatelyDistanceSqr = 36f;

    /// <summary>
    /// One list shared by every node and refilled on each GetSpawnableVehiclePrefab call.
    /// </summary>
    private static List<PlayerVehicle> prefabCache = new List<PlayerVehicle>(10);

    [SerializeField]
    private bool bCanSpawnOnNode = true;

    [SerializeField]
    protected TrafficArea trafficArea;

    private bool bCanMoveToNode = true;

    protected Road roadParent;

    private Vector3 position;

    private Vector3 forward;

    public abstract RoadNodeBase GetNextNode();

    protected virtual void Awake()
    {
        roadParent = GetComponentInParent<Road>();
        position = transform.position;
        forward = transform.forward;
    }

    /// <summary>
    /// Picks uniformly from the generic prefabs followed by the traffic area's prefabs, so a prefab
    /// listed in both is twice as likely. Example: 3 generic plus 2 area prefabs give an index from
    /// 0 to 4. With no prefabs, Random.Range(0, 0) returns 0, which fails the bounds check and
    /// yields null.
    /// </summary>
    public virtual PlayerVehicle GetSpawnableVehiclePrefab(VehiclesScriptableObject genericVehiclesData)
    {
        prefabCache.Clear();
        if (genericVehiclesData)
        {
            prefabCache.AddRange(genericVehiclesData.GetVehiclePrefabs());
        }
        if (trafficArea)
        {
            VehiclesScriptableObject vehiclesData = trafficArea.GetVehiclesData();
            if (vehiclesData)
            {
                prefabCache.AddRange(vehiclesData.GetVehiclePrefabs());
            }
        }
        int index = Random.Range(0, prefabCache.Count);
        if (index < prefabCache.Count)
        {
            return prefabCache[index];
        }
        return null;
    }

    public virtual bool CanMoveToNode()
    {
        return bCanMoveToNode;
    }

    public Vector3 GetPosition()
    {
        return position;
    }

    public Vector3 GetForward()
    {
        return forward;
    }

    public virtual bool CanSpawnOnNode()
    {
        return bCanSpawnOnNode;
    }

    /// <summary>
    /// True when the position is within ApproximatelyDistance of the node.
    /// </summary>
    public bool IsApproximatelyThere(Vector3 position)
    {
        return Vector3.Distance(transform.position, position) <= ApproximatelyDistance;
    }

    /// <summary>
    /// Returns whether the node's chunk is loaded; true when no world manager exists.
    /// </summary>
    public bool IsInsideLoadedWorld()
    {
        if (UnitySingleton<WorldManager>.Instance)
        {
            Vector2Int chunk = WorldManager.WorldToChunkSpace(transform.position);
            return UnitySingleton<WorldManager>.Instance.IsChunkLoaded(chunk);
        }
        return true;
    }

    public Road GetParentRoad()
    {
        return roadParent;
    }

    public void SetCanMoveToNode(bool bCanMoveToNode)
    {
        this.bCanMoveToNode = bCanMoveToNode;
    }
}
