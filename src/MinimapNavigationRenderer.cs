/*
 * Draws, for each local player, a flat ribbon mesh along the road path from the player to their
 * waypoint icon, shown only in that player's minimap camera render. Every third frame, once all
 * earlier requests are answered, Update asks RoadNavigationManager for one path per local player,
 * passing that player's mesh as the caller. OnNavigationCalculated lowers the pending count and
 * rebuilds the mesh from the path. Before each minimap camera culls, only its own player's line
 * renderer is enabled.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;

[DisallowMultipleComponent]
public class MinimapNavigationRenderer : MonoBehaviour
{
    [SerializeField]
    private LineRenderer lineRendererPrefab;

    [SerializeField]
    private Material waypointLineMaterial;

    [SerializeField]
    private float lineY = 100.0f;

    private Mesh[] meshes;
    private Renderer[] lineRenderers;
    private List<PlayerController> localControllersCache = new List<PlayerController>();
    private RoadNavigationManager navigationManager;
    private RoadNavigationCalculate callback;
    private List<Vector3>[] pathCache;
    private int calculationsInProgress = 0;
    private int minimapLayer;

    private void Awake()
    {
        // Line objects use the Minimap layer, so they render for cameras that include it.
        minimapLayer = LayerMask.NameToLayer("Minimap");
        // Arrays are sized by the Rewired player count and indexed by local player id.
        meshes = new Mesh[Rewired.ReInput.players.playerCount];
        pathCache = new List<Vector3>[Rewired.ReInput.players.playerCount];
        lineRenderers = new Renderer[Rewired.ReInput.players.playerCount];

        for (int i = 0; i < meshes.Length; ++i)
        {
            meshes[i] = new Mesh();
            meshes[i].MarkDynamic();
            meshes[i].name = "Waypoint Line_" + i;

            pathCache[i] = new List<Vector3>();

            GameObject waypointLine = new GameObject("Waypoint Line_" + i);
            waypointLine.layer = minimapLayer;
            waypointLine.transform.parent = transform;

            var meshFilter = waypointLine.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = meshes[i];
            lineRenderers[i] = waypointLine.AddComponent<MeshRenderer>();
            lineRenderers[i].sharedMaterial = waypointLineMaterial;
            lineRenderers[i].shadowCastingMode = ShadowCastingMode.Off;
        }

        navigationManager = UnitySingleton<RoadNavigationManager>.Instance;
        callback = OnNavigationCalculated;
    }

    private void OnEnable()
    {
        if (UnitySingleton<MinimapCameraManager>.Instance)
        {
            UnitySingleton<MinimapCameraManager>.Instance.onMinimapCameraAssigned += OnMinimapCameraAssigned;
            UnitySingleton<MinimapCameraManager>.Instance.onMinimapCameraUnassigned += OnMinimapCameraUnassigned;
        }
    }

    private void OnDisable()
    {
        if (UnitySingleton<MinimapCameraManager>.InstanceExists)
        {
            UnitySingleton<MinimapCameraManager>.Instance.onMinimapCameraAssigned -= OnMinimapCameraAssigned;
            UnitySingleton<MinimapCameraManager>.Instance.onMinimapCameraUnassigned -= OnMinimapCameraUnassigned;
        }
    }

    private void Update()
    {
        if (Time.frameCount % 3 == 0)
        {
            // No new round starts until every callback from the previous round has lowered the
            // counter back to zero.
            if (calculationsInProgress > 0 || !navigationManager)
                return;

            UnitySingleton<GameInstance>.Instance.GetLocalPlayerControllersNonAlloc(localControllersCache);
            for (int i = 0; i < localControllersCache.Count; ++i)
            {
                var playerController = localControllersCache[i];
                var playerTransform = playerController.GetPlayerTransform();
                var wpTrans = playerController.GetWaypointIcon();
                int localplayerid = playerController.GetLocalPlayerid();
                var mesh = meshes[localplayerid];

                // Counted before branching, so the direct null callback in the else case balances
                // it too.
                calculationsInProgress++;
                if (wpTrans && playerTransform)
                {
                    navigationManager.CalculatePath(mesh, playerTransform.position, wpTrans.transform.position, callback, pathCache[localplayerid]);
                }
                else
                {
                    // A null path makes UpdateMesh clear the mesh, hiding the line when there is
                    // no waypoint or player transform.
                    callback(mesh, null);
                }
            }
        }
    }

    private void OnNavigationCalculated(object caller, List<Vector3> path)
    {
        calculationsInProgress--;

        // The caller is the Mesh passed as the first argument to CalculatePath.
        var mesh = caller as Mesh;
        if (mesh)
        {
            UpdateMesh(mesh, path);
        }
    }

    private void UpdateMesh(Mesh mesh, List<Vector3> path)
    {
        mesh.Clear();

        if (path == null)
            return;

        int count = path.Count;

        // Two vertices per path point and six indices per segment; the Temp arrays are disposed at
        // the end.
        var vertices = new NativeArray<Vector3>(count * 2, Allocator.Temp);
        var indices = new NativeArray<int>(count * 6, Allocator.Temp);
        var uvs = new NativeArray<Vector2>(count * 2, Allocator.Temp);

        int vertexIdx = 0;
        int indicesIdx = 0;
        int uvsIdx = 0;

        // With fewer than two points no geometry is built, and the mesh stays cleared.
        if (count > 1)
        {
            Vector3 p0 = path[0];
            Vector3 p1 = path[1];

            p0.y = lineY;
            p1.y = lineY;

            // Crossing world up with the segment gives a horizontal perpendicular. Example: a
            // segment along +z gives +x, so the edges sit 4 units either side, 8 wide.
            var normal = Vector3.Cross(Vector3.up, p1 - p0);
            normal.Normalize();

            // The first pair is built at path[0], so the line starts at the first point.
            Vector3 w0 = p0 + normal * 4.0f;
            Vector3 w1 = p0 + normal * -4.0f;

            vertices[vertexIdx++] = w1;
            vertices[vertexIdx++] = w0;

            uvs[uvsIdx++] = new Vector2(0, 0);
            uvs[uvsIdx++] = new Vector2(1, 0);

            // The v coordinate rises by 1 per segment, so the texture repeats once per segment.
            float uvOffset = 1.0f;
            for (int i = 0, c = count - 1; i < c; ++i)
            {
                p0 = path[i];
                p1 = path[i + 1];

                p0.y = lineY;
                p1.y = lineY;

                normal = Vector3.Cross(Vector3.up, p1 - p0);
                normal.Normalize();

                w0 = p1 + normal * 4.0f;
                w1 = p1 + normal * -4.0f;

                // The previous pair sits at countOffset-2 and -1. Example: the first segment has
                // countOffset 2 and gives triangles (2,3,0) and (3,1,0).
                int countOffset = vertexIdx;

                vertices[vertexIdx++] = w1;
                vertices[vertexIdx++] = w0;

                uvs[uvsIdx++] = new Vector2(0, uvOffset);
                uvs[uvsIdx++] = new Vector2(1, uvOffset);

                uvOffset += 1.0f;
                indices[indicesIdx++] = countOffset;
                indices[indicesIdx++] = countOffset + 1;
                indices[indicesIdx++] = countOffset - 2;
                indices[indicesIdx++] = countOffset + 1;
                indices[indicesIdx++] = countOffset - 1;
                indices[indicesIdx++] = countOffset - 2;
            }
        }

        // Uploads only when at least one segment was built.
        if (indicesIdx > 0)
        {
            mesh.SetVertices(vertices);
            mesh.SetIndices(indices, MeshTopology.Triangles, 0);
            mesh.SetUVs(0, uvs);
        }

        vertices.Dispose();
        indices.Dispose();
        uvs.Dispose();
    }

    public void RenderNavigation(PlayerController playerController)
    {
        int idx = -1;

        if (playerController != null)
            idx = playerController.GetLocalPlayerid();

        // A null controller gives index -1, which disables every line.
        for (int i = 0; i < lineRenderers.Length; ++i)
            lineRenderers[i].enabled = i == idx;
    }

    private void OnMinimapCameraAssigned(MinimapCamera minimapCamera)
    {
        if (minimapCamera)
            minimapCamera.onPreCull += OnPreCullMinimapCamera;
    }

    private void OnMinimapCameraUnassigned(MinimapCamera minimapCamera)
    {
        if (minimapCamera)
            minimapCamera.onPreCull -= OnPreCullMinimapCamera;
    }

    private void OnPreCullMinimapCamera(MinimapCamera minimapCamera)
    {
        PlayerController pc = minimapCamera.GetPlayerController();
        RenderNavigation(pc);
    }
}
