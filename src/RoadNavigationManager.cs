/*
 * Finds road paths between two world points with an A*-style search over a serialized node graph
 * and returns them through callbacks. CalculatePath queues a request and hands
 * CalculateNextPath_Thread to ThreadManager.Run. That method dequeues one request, maps both
 * points to their nearest road nodes through TrafficManager and runs CalculatePath_Internal. Every
 * dequeued request, whether it succeeds or fails, ends in CalculatePath_Finished_Thread, which
 * queues the result and hands FinishedCalculation_MainThread to MainThreadManager.Run to invoke
 * the callback. Both queues lock on themselves. The search scratch collections, the start and end
 * fields and the per-node costs are shared by all searches under calculateLock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[ExecuteInEditMode]
[UnitySingleton(UnitySingletonAttribute.Type.AutoCreateIfNone, destroyOnLoad: true)]
public class RoadNavigationManager : UnitySingleton<RoadNavigationManager>
{
    /// <summary>
    /// Graph nodes. Entries in connectedIndexes are indexes into this array, and GetNavigationNode
    /// finds a node by scanning it linearly.
    /// </summary>
    [SerializeField]
    [HideInInspector]
    private RoadNavigationNode[] map;

    /// <summary>
    /// When set, OnDrawGizmos requests a path between the two test transforms on every gizmo draw.
    /// </summary>
    [SerializeField]
    private bool bTestGizmos;

    [SerializeField]
    private Transform testStartNode;

    [SerializeField]
    private Transform testEndNode;

    /// <summary>
    /// World y at which the test path cubes are drawn.
    /// </summary>
    [SerializeField]
    private float testPathHeight = 500f;

    /// <summary>
    /// Held for a whole search, because every search reuses openNodes, openNodesDic, closedNodes,
    /// the start and end fields and the gCost, hCost and parent values on map nodes.
    /// </summary>
    private object calculateLock = new object();

    /// <summary>
    /// Method-group delegates are cached in Awake, so each Run call passes the same instance
    /// instead of creating a new delegate per request.
    /// </summary>
    private Action calculateNextPathThread;

    private Action finishedCalculationMainThread;

    /// <summary>
    /// Path list that the gizmo test requests fill.
    /// </summary>
    private List<Vector3> editorPath = new List<Vector3>();

    /// <summary>
    /// Requests waiting for a worker. The queue locks on itself because CalculatePath enqueues
    /// while workers dequeue.
    /// </summary>
    private Queue<RoadNavigationThreadPackage> threadPackages = new Queue<RoadNavigationThreadPackage>();

    /// <summary>
    /// Results waiting for the main thread, locked on itself for the same reason.
    /// </summary>
    private Queue<RoadNavigationThreadPackageFin> finishedPackages = new Queue<RoadNavigationThreadPackageFin>();

    /// <summary>
    /// Open set, scanned linearly for the lowest fCost. openNodesDic mirrors it for constant-time
    /// membership checks, and its values are always 0.
    /// </summary>
    private List<RoadNavigationNode> openNodes = new List<RoadNavigationNode>();

    private Dictionary<RoadNavigationNode, int> openNodesDic = new Dictionary<RoadNavigationNode, int>();

    /// <summary>
    /// Nodes already expanded. Only the keys are used.
    /// </summary>
    private Dictionary<RoadNavigationNode, int> closedNodes = new Dictionary<RoadNavigationNode, int>();

    /// <summary>
    /// endNode, startNode and startNodeOpp keep the nodes of the latest search, and OnDrawGizmos
    /// draws them.
    /// </summary>
    private RoadNavigationNode endNode;

    private RoadNavigationNode startNode;

    private RoadNavigationNode startNodeOpp;

    protected override void Awake()
    {
        base.Awake();
        calculateNextPathThread = CalculateNextPath_Thread;
        finishedCalculationMainThread = FinishedCalculation_MainThread;
    }

    /// <summary>
    /// When no TrafficManager exists, this returns without queuing anything and the callback never
    /// runs. pathCache may be null: a successful search then delivers a new list, while a failed
    /// one passes null to the callback.
    /// </summary>
    public void CalculatePath(object caller, Vector3 from, Vector3 to, RoadNavigationCalculate callback, List<Vector3> pathCache = null)
    {
        TrafficManager trafficManager = UnitySingleton<TrafficManager>.Instance;
        if (!trafficManager)
        {
            return;
        }
        RoadNavigationThreadPackage item = new RoadNavigationThreadPackage
        {
            caller = caller,
            from = from,
            to = to,
            trafficManager = trafficManager,
            callback = callback,
            pathCache = pathCache
        };
        lock (threadPackages)
        {
            threadPackages.Enqueue(item);
        }
        // There is one Run per enqueued request and each run dequeues at most one request, so the
        // number of runs matches the number of requests.
        ThreadManager.Run(calculateNextPathThread);
    }

    /// <summary>
    /// Takes one finished result under the lock and invokes its callback after releasing it, so a
    /// slow callback does not block workers queuing further results.
    /// </summary>
    private void FinishedCalculation_MainThread()
    {
        RoadNavigationThreadPackageFin? dequeued = null;
        lock (finishedPackages)
        {
            if (finishedPackages.Count > 0)
            {
                dequeued = finishedPackages.Dequeue();
            }
        }
        
        if (dequeued.HasValue)
        {
            RoadNavigationThreadPackageFin package = dequeued.Value;
            package.callback?.Invoke(package.caller, package.pathCache);
        }
    }

    /// <summary>
    /// Dequeues at most one request per run; an empty queue leaves nothing to do.
    /// </summary>
    private void CalculateNextPath_Thread()
    {
        RoadNavigationThreadPackage? dequeued = null;
        lock (threadPackages)
        {
            if (threadPackages.Count > 0)
            {
                dequeued = threadPackages.Dequeue();
            }
        }
        if (dequeued.HasValue)
        {
            RoadNavigationThreadPackage package = dequeued.Value;
            CalculatePath_Thread(package);
        }
    }

    private void CalculatePath_Thread(RoadNavigationThreadPackage threadPackage)
    {
        TrafficManager trafficManager = threadPackage.trafficManager;
        RoadNavigationCalculate callback = threadPackage.callback;
        Vector3 from = threadPackage.from;
        Vector3 to = threadPackage.to;
        object caller = threadPackage.caller;
        List<Vector3> pathCache = threadPackage.pathCache;
        // Cleared first so that every failure path below reports an empty list rather than the
        // caller's previous path.
        pathCache?.Clear();
        // Casting to object makes this a plain reference check, not UnityEngine.Object's
        // overloaded equality, which also treats destroyed objects as null.
        if ((object)trafficManager == null)
        {
            CalculatePath_Finished_Thread(caller, callback, pathCache);
            return;
        }
        RoadNodeBase closestFromNode = trafficManager.GetClosestNode(from);
        RoadNodeBase closestToNode = trafficManager.GetClosestNode(to);
        // When the start has no opposite node, an empty result is reported for that request.
        if (closestFromNode && closestToNode)
        {
            // The nearest node and the node GetClosestOppisiteNode finds from that node's cached
            // position and forward are both seeded as start nodes, so the search may begin from
            // either one.
            RoadNodeBase closestOppisiteNode = trafficManager.GetClosestOppisiteNode(closestFromNode.GetPosition(), closestFromNode.GetForward());
            if (closestOppisiteNode)
            {
                CalculatePath_Internal(caller, closestFromNode, closestOppisiteNode, closestToNode, to, callback, pathCache);
            }
            else
            {
                CalculatePath_Finished_Thread(caller, callback, pathCache);
            }
        }
        else
        {
            CalculatePath_Finished_Thread(caller, callback, pathCache);
        }
    }

    private void CalculatePath_Finished_Thread(object caller, RoadNavigationCalculate callback, List<Vector3> path)
    {
        RoadNavigationThreadPackageFin item = new RoadNavigationThreadPackageFin
        {
            caller = caller,
            callback = callback,
            pathCache = path
        };
        lock (finishedPackages)
        {
            finishedPackages.Enqueue(item);
        }
        MainThreadManager.Run(finishedCalculationMainThread);
    }

    /// <summary>
    /// Runs entirely under calculateLock. It delivers either the path built by RetracePath or the
    /// cleared (or null) pathCache, the latter when a node is missing from map or the open set runs
    /// out.
    /// </summary>
    private void CalculatePath_Internal(object caller, RoadNodeBase nearestPointFrom, RoadNodeBase nearestPointFromOpp, RoadNodeBase nearestPointTo, Vector3 realTo, RoadNavigationCalculate callback, List<Vector3> pathCache)
    {
        lock (calculateLock)
        {
            openNodes.Clear();
            openNodesDic.Clear();
            closedNodes.Clear();
            startNode = GetNavigationNode(nearestPointFrom);
            startNodeOpp = GetNavigationNode(nearestPointFromOpp);
            endNode = GetNavigationNode(nearestPointTo);
            if (startNode == null || endNode == null)
            {
                CalculatePath_Finished_Thread(caller, callback, pathCache);
                return;
            }
            // Setting realTo to the end node's height makes the distance below horizontal.
            // Example: endNode at (0, 5, 0) and realTo at (30, 0, 40) give a distance of 50 and a
            // goalRadius of 60, so the search stops at the first expanded node within 60 units of
            // endNode.
            realTo.y = endNode.pos.y;
            float goalRadius = Vector3.Distance(endNode.pos, realTo) + 10f;
            openNodes.Add(startNode);
            openNodesDic.Add(startNode, 0);
            // Only the seeds have gCost reset here. Every other node gets a fresh gCost, hCost and
            // parent the first time it is opened in this search, so values left over from earlier
            // searches are overwritten before they are compared.
            startNode.gCost = 0;
            if (startNodeOpp != null)
            {
                startNodeOpp.gCost = 0;
                openNodes.Add(startNodeOpp);
                openNodesDic.Add(startNodeOpp, 0);
            }
            while (openNodes.Count > 0)
            {
                // Linear selection of the open node with the lowest fCost, with ties going to the
                // lower hCost; among fully equal nodes the earliest in the list wins.
                RoadNavigationNode roadNavigationNode = openNodes[0];
                float lowestFCost = roadNavigationNode.fCost;
                for (int i = 1; i < openNodes.Count; i++)
                {
                    float fCost = openNodes[i].fCost;
                    if (fCost < lowestFCost || (fCost == lowestFCost && openNodes[i].hCost < roadNavigationNode.hCost))
                    {
                        roadNavigationNode = openNodes[i];
                        lowestFCost = roadNavigationNode.fCost;
                    }
                }
                // The chosen node moves to the closed set before the goal test, so it is never
                // expanded twice.
                openNodes.Remove(roadNavigationNode);
                openNodesDic.Remove(roadNavigationNode);
                closedNodes.Add(roadNavigationNode, 0);
                // The goal counts as reached when the node lies within goalRadius of endNode in
                // 3D, not only when endNode itself is expanded.
                if (Vector3.Distance(roadNavigationNode.pos, endNode.pos) <= goalRadius)
                {
                    RetracePath(caller, pathCache, startNode, startNodeOpp, roadNavigationNode, callback);
                    return;
                }
                if (roadNavigationNode.connectedIndexes != null && roadNavigationNode.connectedIndexes.Length != 0)
                {
                    for (int j = 0; j < roadNavigationNode.connectedIndexes.Length; j++)
                    {
                        int connectedIndex = roadNavigationNode.connectedIndexes[j];
                        RoadNavigationNode connectedNode = map[connectedIndex];
                        if (closedNodes.ContainsKey(connectedNode))
                        {
                            continue;
                        }
                        // GetDistance takes Vector2, so edge costs use x and z only, truncated to
                        // int.
                        int newGCost = roadNavigationNode.gCost + (int)GetDistance(new Vector2(roadNavigationNode.pos.x, roadNavigationNode.pos.z), new Vector2(connectedNode.pos.x, connectedNode.pos.z));
                        // A new neighbour is opened and falls through to receive its costs and
                        // parent. An already open neighbour is updated only when the new route is
                        // strictly cheaper. Example: an open node with gCost 120, reached from a
                        // node with gCost 100 over a distance of 15.7, gets newGCost 115 and is
                        // updated and reparented.
                        if (!openNodesDic.ContainsKey(connectedNode))
                        {
                            openNodes.Add(connectedNode);
                            openNodesDic.Add(connectedNode, 0);
                        }
                        else if (newGCost >= connectedNode.gCost)
                        {
                            continue;
                        }
                        connectedNode.gCost = newGCost;
                        connectedNode.hCost = (int)GetDistance(new Vector2(connectedNode.pos.x, connectedNode.pos.z), new Vector2(endNode.pos.x, endNode.pos.z));
                        connectedNode.parent = roadNavigationNode;
                    }
                    continue;
                }
                // A node without connections is logged and dropped, and the search carries on with
                // the remaining open nodes.
                Debug.LogError("Not connected!! " + roadNavigationNode.roadNode.gameObject.name, roadNavigationNode.roadNode.gameObject);
            }
            // The open set ran out without reaching the goal radius, so the request finishes with
            // the cleared pathCache.
            CalculatePath_Finished_Thread(caller, callback, pathCache);
        }
    }

    /// <summary>
    /// Walks parent links from the goal node back to whichever seed it came from, adding positions
    /// but not the seed's own, then reverses the list into start-to-goal order. Example: for a
    /// chain S → A → B with B as the goal, it adds B and A, then reverses to A, B. If the goal is
    /// itself a seed, the path is empty.
    /// </summary>
    private void RetracePath(object caller, List<Vector3> path, RoadNavigationNode start, RoadNavigationNode startOpp, RoadNavigationNode end, RoadNavigationCalculate callback)
    {
        if (path != null)
        {
            path.Clear();
        }
        else
        {
            path = new List<Vector3>();
        }
        RoadNavigationNode roadNavigationNode = end;
        while (roadNavigationNode != start && roadNavigationNode != startOpp)
        {
            path.Add(roadNavigationNode.pos);
            roadNavigationNode = roadNavigationNode.parent;
        }
        path.Reverse();
        CalculatePath_Finished_Thread(caller, callback, path);
    }

    private float GetDistance(Vector2 nodeA, Vector2 nodeB)
    {
        return (nodeA - nodeB).magnitude;
    }

    /// <summary>
    /// Linear search by roadNode; returns null when the road node has no entry in map.
    /// </summary>
    private RoadNavigationNode GetNavigationNode(RoadNodeBase roadNode)
    {
        for (int i = 0; i < map.Length; i++)
        {
            if (map[i].roadNode == roadNode)
            {
                return map[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Same scan, but returns the index (the form used in connectedIndexes), or -1 when the node is
    /// absent.
    /// </summary>
    public int EditorFindConnectedIndex(RoadNodeBase roadNode)
    {
        for (int i = 0; i < map.Length; i++)
        {
            if (map[i].roadNode == roadNode)
            {
                return i;
            }
        }
        return -1;
    }

    private void OnDrawGizmos()
    {
        if (bTestGizmos)
        {
            Gizmos.color = Color.yellow;
            Vector3 size = Vector3.one * 2f;
            if (testEndNode && testStartNode)
            {
                // Requests a path from testEndNode to testStartNode with no callback. The cubes
                // below show whatever editorPath already holds, because this call does not wait
                // for its result.
                CalculatePath(null, testEndNode.position, testStartNode.position, null, editorPath);
                if (editorPath != null)
                {
                    for (int i = 0; i < editorPath.Count; i++)
                    {
                        // Path y is drawn as world z at a fixed height.
                        Gizmos.DrawCube(new Vector3(editorPath[i].x, testPathHeight, editorPath[i].y), size);
                    }
                }
            }
        }
        // Marks the start and end nodes of the most recent search, whether or not bTestGizmos is
        // set.
        if (startNode != null && startNode.roadNode)
        {
            Gizmos.DrawCube(startNode.roadNode.transform.position, Vector3.one);
        }
        if (endNode != null && endNode.roadNode)
        {
            Gizmos.DrawCube(endNode.roadNode.transform.position, Vector3.one);
        }
    }
}
