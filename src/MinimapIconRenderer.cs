/*
 * Builds one batched quad mesh of minimap icons per local player, which the shared MeshFilter
 * shows when that player's minimap camera is about to cull. Every third frame Update snapshots the
 * registered icons' data under iconDataLock. A bake sorts the snapshot and filters it by the
 * player's category mask, visibility mask and clip bounds. It then projects positions through the
 * camera's view-projection matrix, optionally clamping them to a radius, and writes vertices, UVs
 * and indices into a pooled MinimapThreadData. Bakes run inline or on a worker through a locked
 * job queue, and the finished data is uploaded to the mesh by PostBakeIcons_MainThread before it
 * returns to the pool.
 */
using HawkNetworking;
using Rewired;
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
[UnitySingleton(UnitySingletonAttribute.Type.OnDemand)]
public class MinimapIconRenderer : UnitySingleton<MinimapIconRenderer>
{
    /// <summary>
    /// One bake's camera inputs, captured on the calling thread so the worker bake reads plain
    /// values instead of the Camera.
    /// </summary>
    private struct MinimapIconJobRenderer
    {
        public MinimapThreadData threadData;
        public int localplayerid;
        public Vector3 cameraEulers;
        public Matrix4x4 matrixVP;
        public Matrix4x4 inverseMatrixVP;
        public bool bUseClampingMinimap;
    }

    /// <summary>
    /// Base icon edge length in world units, before iconScale and the per-player scale offset
    /// multiply it.
    /// </summary>
    public const float ICON_SIZE = 30;

    [SerializeField]
    private float minimapRadiusClamp = 0.81f; // <= 1.0f

    [SerializeField]
    [EnumFlag]
    private MinimapCategory defaultCategory;

    /// <summary>
    /// Pool of reusable bake buffers: BakeIcons dequeues one or creates it, and
    /// PostBakeIcons_MainThread enqueues it again after upload.
    /// </summary>
    private Queue<MinimapThreadData> threadDatas = new Queue<MinimapThreadData>();
    /// <summary>
    /// One mesh per Rewired player slot, indexed by local player id.
    /// </summary>
    private Mesh[] batchedIconsMesh;
    private float iconHeightYOff = 0.0f;

    private MeshFilter meshFilter = null;

    private List<MinimapIcon> icons = new List<MinimapIcon>();
    private Action runJobAction;
    /// <summary>
    /// Per-player bit mask of shown categories, guarded by playerActiveCategoriesLock because
    /// worker bakes read it through IsShowingCategory.
    /// </summary>
    private MinimapCategory[] playerActiveCategories = null;
    private object playerActiveCategoriesLock = new object();
    private Comparison<MinimapIconData> sortFunction;
    private object iconDataLock = new object();
    /// <summary>
    /// Written by Update under iconDataLock; worker bakes copy it into iconDatas_Thread, which also
    /// serves as the lock that runs worker bakes one at a time.
    /// </summary>
    private List<MinimapIconData> iconDatas = new List<MinimapIconData>();
    private List<MinimapIconData> iconDatas_Thread = new List<MinimapIconData>();
    /// <summary>
    /// Locked on itself; RunJob enqueues and RunJob_Thread dequeues.
    /// </summary>
    private Queue<MinimapIconJobRenderer> jobQueue = new Queue<MinimapIconJobRenderer>();

    /* Overrides */
    protected override void Awake()
    {
        base.Awake();
        sortFunction = SortOrderid;
        runJobAction = RunJob_Thread;
        // Both arrays are sized by the Rewired player count, so a local player id indexes them
        // directly.
        playerActiveCategories = new MinimapCategory[ReInput.players.playerCount];
        batchedIconsMesh = new Mesh[ReInput.players.playerCount];

        for (int i = 0; i < playerActiveCategories.Length; ++i)
        {
            playerActiveCategories[i] = defaultCategory;
        }
    }

    private void Start()
    {
        meshFilter = GetComponent<MeshFilter>();

        for (int i = 0; i < batchedIconsMesh.Length; ++i)
        {
            batchedIconsMesh[i] = new Mesh();
            // Very large bounds keep the mesh from being culled as icons move, since uploads skip
            // bound recalculation.
            batchedIconsMesh[i].bounds = new Bounds(Vector3.zero, Vector3.one * 1e+06f);
            batchedIconsMesh[i].MarkDynamic();
        }
    }

    private void OnEnable()
    {
        // Subscribing to camera assignment lets each minimap camera's pre-cull event trigger a
        // bake for its player.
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
        // Snapshots only on frames 3, 6, 9 and so on; bakes in between reuse the last snapshot.
        if (Time.frameCount % 3 == 0)
        {
            lock (iconDataLock)
            {
                iconDatas.Clear();

                for (int i = 0; i < icons.Count; ++i)
                {
                    var icon = icons[i];
                    // `is null` tests only the C# reference, not Unity's destroyed-object
                    // equality.
                    if (icon is null)
                        continue;

                    iconDatas.Add(icon.GetMinimapIconData());
                }
            }
        }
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
        // Minimap cameras always bake with clamping and worker threads enabled.
        if (minimapCamera.GetPlayerController() != null)
            RenderIcons(minimapCamera.GetPlayerController(), minimapCamera.GetCamera(), true, true);
    }

    /* Functions */
    public void AssignIcon(MinimapIcon icon)
    {
        // Duplicate registrations are ignored, so each icon appears at most once per snapshot.
        if (icons.Contains(icon)) return;
        icons.Add(icon);
    }

    public void UnassignIcon(MinimapIcon icon)
    {
        icons.Remove(icon);
    }

    public void RenderIcons(PlayerController playerController, Camera camera, bool bUseClampingMinimap, bool bUseThreads = true)
    {
        if (camera && meshFilter)
        {
            int localplayerid = playerController.GetLocalPlayerid();
            // The mesh is assigned before baking; a threaded bake's result reaches this mesh
            // later, when PostBakeIcons_MainThread runs.
            meshFilter.sharedMesh = batchedIconsMesh[localplayerid];

            BakeIcons(playerController, camera, bUseClampingMinimap, bUseThreads);
        }
    }

    public void ForceBakeIcons(PlayerController playerController, Camera camera, bool bUseClampingMinimap)
    {
        // Bakes and uploads inline before returning, but does not assign the MeshFilter's mesh.
        BakeIcons(playerController, camera, bUseClampingMinimap, false);
    }

    private void BakeIcons(PlayerController playerController, Camera camera, bool bUseClampingMinimap, bool bUseThreads = true)
    {
        var cameraEulers = camera.transform.eulerAngles;
        // World-to-clip matrix; its inverse maps clamped clip positions back to world space for
        // quad building.
        var matrixVP = camera.projectionMatrix * camera.worldToCameraMatrix;
        var inverseMatrixVP = matrixVP.inverse;
        int localplayerid = playerController.GetLocalPlayerid();

        MinimapThreadData threadData = null;
        // Reuses a pooled buffer when one is free, so repeated bakes avoid new list allocations.
        if (threadDatas.Count > 0)
            threadData = threadDatas.Dequeue();
        else
            threadData = new MinimapThreadData();

        if (bUseThreads)
        {
            RunJob(threadData, localplayerid, cameraEulers, matrixVP, inverseMatrixVP, bUseClampingMinimap);
        }
        else
        {
            BakeIcons_Thread(threadData, localplayerid, cameraEulers, matrixVP, inverseMatrixVP, bUseClampingMinimap, true);
        }
    }

    private void RunJob(MinimapThreadData threadData, int localplayerid, Vector3 cameraEulers, Matrix4x4 matrixVP, Matrix4x4 inverseMatrixVP, bool bUseClampingMinimap)
    {
        var jobRenderer = new MinimapIconJobRenderer
        {
            threadData = threadData,
            localplayerid = localplayerid,
            cameraEulers = cameraEulers,
            matrixVP = matrixVP,
            inverseMatrixVP = inverseMatrixVP,
            bUseClampingMinimap = bUseClampingMinimap,
        };

        // The job struct carries the parameters, because the scheduled action is a cached
        // parameterless delegate.
        lock (jobQueue)
        {
            jobQueue.Enqueue(jobRenderer);
        }

        // Each call enqueues one job and schedules one RunJob_Thread, which dequeues at most one
        // job.
        ThreadManager.Run(runJobAction);
    }

    private void RunJob_Thread()
    {
        MinimapIconJobRenderer job = new MinimapIconJobRenderer();
        {
            bool bActiveMinimapJob = false;
            lock (jobQueue)
            {
                if (jobQueue.Count > 0)
                {
                    job = jobQueue.Dequeue();
                    bActiveMinimapJob = true;
                }
            }

            // Nothing was dequeued, so there is nothing to bake.
            if (!bActiveMinimapJob)
                return;
        }

        // Holding this lock keeps worker bakes one at a time, as they share the iconDatas_Thread
        // list.
        lock (iconDatas_Thread)
        {
            BakeIcons_Thread(job.threadData, job.localplayerid, job.cameraEulers, job.matrixVP, job.inverseMatrixVP, job.bUseClampingMinimap, false);
        }
    }

    private void BakeIcons_Thread(MinimapThreadData threadData, int localplayerid, Vector3 cameraEulers, Matrix4x4 matrixVP, Matrix4x4 inverseMatrixVP, bool bUseClampingMinimap, bool bOnMainThread)
    {
        // iconHeightYOff is a shared field; worker bakes run one at a time under the
        // iconDatas_Thread lock, so their height offsets do not interleave.
        iconHeightYOff = 0.0f;
        threadData.indices.Clear();
        threadData.uvs.Clear();
        threadData.vertices.Clear();

        List<MinimapIconData> sourceIconDatas = null;
        if (bOnMainThread)
        {
            // Main-thread bakes sort and read the Update snapshot directly, without copying.
            sourceIconDatas = iconDatas;
        }
        else
        {
            iconDatas_Thread.Clear();
            lock (iconDataLock)
            {
                // Copying under iconDataLock stops Update from clearing the list partway through
                // the copy.
                iconDatas_Thread.AddRange(iconDatas);
            }
            sourceIconDatas = iconDatas_Thread;
        }

        int count = sourceIconDatas.Count;
        int offset = 0;

        // Descending orderid: the first icons placed get the lowest height offsets. Example:
        // orderids 5 then 2 get y 0.00 and 0.01.
        sourceIconDatas.Sort(sortFunction);

        for (int i = 0; i < count; ++i)
        {
            var iconData = sourceIconDatas[i];

            // The override flag shows the icon even when this player has its category hidden.
            bool bIsShowingCategory = IsShowingCategory(localplayerid, iconData.category) || iconData.bOverrideCategoryVisiblity;
            if (!bIsShowingCategory)
                continue;

            var playerMask = PlayerVisibilityRenderer.GetPlayerMask(localplayerid);
            // The icon needs both the global flag and this player's bit in playerVisibility.
            bool bIsVisible = iconData.bGlobalVisible && (iconData.playerVisibility & playerMask) != 0;
            if (!bIsVisible)
                continue;

            var position = iconData.position;
            position.y = 0;

            // Per-player scale, indexed by local player id; it also becomes the quad's local y
            // lift below.
            float playerScaleOffset = iconData.playerScaleOffsets[localplayerid];

            // icon size
            float size = iconData.iconScale * ICON_SIZE * playerScaleOffset;

            // MultiplyPoint applies the perspective divide, so on-screen points have x and y
            // within -1 to 1.
            Vector4 positionViewport = matrixVP.MultiplyPoint(position);

            // just preposition the character to be in view for the icon size.
            bool bIsInClipBound = false;
            // Only icons with iconScale up to 1 are bounds-tested; larger icons always count as in
            // bounds.
            if (iconData.iconScale <= 1.0f)
                bIsInClipBound |= positionViewport.w >= 0 && positionViewport.x >= -1 && positionViewport.x <= 1 && positionViewport.y >= -1 && positionViewport.y <= 1;
            else
                bIsInClipBound = true;

            bool bClampToMinimap = (iconData.clampedMinimap & playerMask) != 0;
            // Off-screen icons are dropped only in clamping mode and only when not flagged clamped
            // for this player; without clamping mode, no bounds culling happens.
            if (!bClampToMinimap && !bIsInClipBound && bUseClampingMinimap)
                continue;

            // Flagged icons beyond minimapRadiusClamp are pulled onto that circle, so they stay at
            // the minimap's edge.
            if (bClampToMinimap && bUseClampingMinimap)
                positionViewport = GetClampedClipPosition(positionViewport);

            // Back to world space so the quad is built around a world position; its y is replaced
            // next.
            position = inverseMatrixVP.MultiplyPoint(positionViewport);

            position.y = iconHeightYOff;
            iconHeightYOff += 0.01f; // squeeze the icons slightly up so they dont z fight each other

            Quaternion rotation;

            // Yaw about world up, taken from the camera or from the icon's own rotation.
            if (iconData.bUsingCameraRotation)
                rotation = Quaternion.AngleAxis(cameraEulers.y, Vector3.up);
            else
                rotation = Quaternion.AngleAxis(iconData.yRotation, Vector3.up);

            // Half-size offsets on x and z center the quad on the position. Example: size 30 gives
            // corners from -15 to +15.
            Vector3 iconOffset = new Vector3(-1.0f, 0.0f, -1.0f) * (0.5f * size);
            iconOffset.y = playerScaleOffset;

            Vector3 vertex0 = iconOffset;
            Vector3 vertex1 = iconOffset + Vector3.forward * size;
            Vector3 vertex2 = iconOffset + (Vector3.forward + Vector3.right) * size;
            Vector3 vertex3 = iconOffset + Vector3.right * size;

            // Four consecutive vertices per icon, in the order the quad indices consume them.
            threadData.vertices.Add(rotation * vertex0 + position);
            threadData.vertices.Add(rotation * vertex1 + position);
            threadData.vertices.Add(rotation * vertex2 + position);
            threadData.vertices.Add(rotation * vertex3 + position);

            // spriteUV holds origin in x,y and width,height in z,w; each UV corner matches the
            // vertex corner above.
            Vector4 uv = iconData.spriteUV;
            threadData.uvs.Add(new Vector2(uv.x, uv.y));
            threadData.uvs.Add(new Vector2(uv.x, uv.y + uv.w));
            threadData.uvs.Add(new Vector2(uv.x + uv.z, uv.y + uv.w));
            threadData.uvs.Add(new Vector2(uv.x + uv.z, uv.y));

            offset += 4;
        }

        // Indices are simply 0..offset-1, since every icon already has four consecutive vertices
        // and the mesh uses quad topology.
        for (ushort i = 0; i < offset; ++i)
        {
            threadData.indices.Add(i);
        }

        if (bOnMainThread)
        {
            PostBakeIcons_MainThread(threadData, localplayerid);
        }
        else
        {
            // A worker bake hands the mesh upload to MainThreadManager, as Unity mesh calls belong
            // on the main thread.
            MainThreadManager.Run(() =>
            {
                PostBakeIcons_MainThread(threadData, localplayerid);
            }, UpdateMode.Update, true);
        }
    }

    private int SortOrderid(MinimapIconData lhs, MinimapIconData rhs)
    {
        // Swapping the operands gives descending order, so orderid 3 sorts before 1.
        return rhs.orderid.CompareTo(lhs.orderid);
    }

    private void PostBakeIcons_MainThread(MinimapThreadData threadData, int localplayerid)
    {
        // Cleared even when nothing is visible, so icons from an earlier bake disappear.
        batchedIconsMesh[localplayerid].Clear();

        if (threadData.vertices.Count > 0)
        {
            // Bounds are not recalculated here; the large bounds set in Start remain in force.
            batchedIconsMesh[localplayerid].SetVertices(threadData.vertices, 0, threadData.vertices.Count, MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds | MeshUpdateFlags.DontRecalculateBounds);
            batchedIconsMesh[localplayerid].SetUVs(0, threadData.uvs);
            batchedIconsMesh[localplayerid].SetIndices(threadData.indices, MeshTopology.Quads, 0, false, 0);
        }

        // Returned to the pool only after its data has been copied into the mesh.
        threadDatas.Enqueue(threadData);
    }

    private Vector3 GetClampedClipPosition(Vector3 positionViewport)
    {
        // Only x and y are tested. Example: radius 0.81 and (1.2, 0.9), length 1.5, become (0.648,
        // 0.486), with z kept.
        Vector2 clipPosition = positionViewport;

        // clamp on minimap
        if (clipPosition.magnitude > minimapRadiusClamp)
        {
            Vector2 clipDir = clipPosition.normalized;
            var tempZ = positionViewport.z;
            positionViewport = clipDir * minimapRadiusClamp;
            positionViewport.z = tempZ;
        }

        return positionViewport;
    }

    public bool GetClosestMinimapIcon(Vector2 worldPositionXZ, out MinimapIcon minimapIcon, out float closestDist, Func<MinimapIcon, bool> condition = null)
    {
        // Squared distances are compared in the loop; closestDist is handed back as the distance.
        closestDist = float.MaxValue;
        minimapIcon = null;
        for (int i = 0; i < icons.Count; ++i)
        {
            var iconData = icons[i].GetMinimapIconData();
            if (iconData.bGlobalVisible == false)
                continue;

            // Compares squared XZ distances; condition runs only for icons nearer than the current
            // best.
            float distSq = (new Vector2(iconData.position.x, iconData.position.z) - worldPositionXZ).sqrMagnitude;
            if (distSq < closestDist)
            {
                if (condition != null && !condition(icons[i]))
                    continue;

                closestDist = distSq;
                minimapIcon = icons[i];
            }
        }

        // Converts the best squared distance back to a distance; with no match minimapIcon stays
        // null and this is the square root of float.MaxValue.
        closestDist = Mathf.Sqrt(closestDist);
        return minimapIcon;
    }

    /* Catergories */
    public void HideCatergory(PlayerController playerController, int minimapCategory)
    {
        lock (playerActiveCategoriesLock)
        {
            // Raw-int overload: clears the given bits, like the enum version.
            int currCategory = (int)playerActiveCategories[playerController.GetLocalPlayerid()];
            currCategory &= ~minimapCategory;
            playerActiveCategories[playerController.GetLocalPlayerid()] = (MinimapCategory)currCategory;
        }
    }

    public void HideCategory(PlayerController playerController, MinimapCategory minimapCategory)
    {
        lock (playerActiveCategoriesLock)
        {
            // The ref writes the cleared bits straight back into the array element.
            ref MinimapCategory currCategory = ref playerActiveCategories[playerController.GetLocalPlayerid()];
            currCategory &= ~minimapCategory;
        }
    }

    public void ShowCategory(PlayerController playerController, MinimapCategory minimapCategory)
    {
        lock (playerActiveCategoriesLock)
        {
            ref MinimapCategory currCategory = ref playerActiveCategories[playerController.GetLocalPlayerid()];
            currCategory |= minimapCategory;
        }
    }

    public void ShowCategory(PlayerController playerController, int minimapCategory)
    {
        lock (playerActiveCategoriesLock)
        {
            int currCategory = (int)playerActiveCategories[playerController.GetLocalPlayerid()];
            currCategory |= minimapCategory;
            playerActiveCategories[playerController.GetLocalPlayerid()] = (MinimapCategory)currCategory;
        }
    }

    public void DefaultCategory(PlayerController playerController)
    {
        lock (playerActiveCategoriesLock)
        {
            // Restores the serialized default mask for this player.
            playerActiveCategories[playerController.GetLocalPlayerid()] = defaultCategory;
        }
    }

    public bool IsShowingCategory(PlayerController playerController, MinimapCategory minimapCategory)
    {
        lock (playerActiveCategoriesLock)
        {
            // The nested lock in the int overload is fine, as C# monitors are re-entrant.
            return IsShowingCategory(playerController.GetLocalPlayerid(), minimapCategory);
        }
    }

    public bool IsShowingCategory(int localPlayerid, MinimapCategory minimapCategory)
    {
        lock (playerActiveCategoriesLock)
        {
            return (playerActiveCategories[localPlayerid] & minimapCategory) != 0;
        }
    }
}
