/*
 * Drives one player's gameplay camera. Each LateUpdate it lets an allowed active camera room and
 * then the current camera focus place the transform, and while a room is in charge its pose is
 * restored after the focus runs. Input axes and buttons are read through the assigned Rewired
 * player and gated by bInputAllowed. Field of view eases toward a target that the zoom axis moves,
 * and lock handles can freeze it. Shake is added in OnPreCull and removed in OnPostRender, so it
 * only changes the rendered pose. Saved graphics and player settings reach render distance,
 * per-layer cull distances, occlusion, HDR and FOV through OnApplySettings, which runs in Awake,
 * on settings events and when player settings load.
 */
using FMODUnity;
using Rewired;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.UI;

[RequireComponent(typeof(Camera))]
[RequireComponent(typeof(StudioListener))]
[RequireComponent(typeof(GameplayCameraPostProcessing))]
[RequireComponent(typeof(GameplayCameraIndoorOutdoor))]
[RequireComponent(typeof(GameplayCameraWater))]
[RequireComponent(typeof(GameplayCameraFX))]
[RequireComponent(typeof(GameplayCameraTunnel))]
public class GameplayCamera : MonoBehaviour
{
    /// <summary>
    /// Length of the downward ground raycast. If it finds no ground within this range, the previous
    /// measurement is kept, unless the camera is below y 0.
    /// </summary>
    protected const float MaxLocalDistanceFromWorld = 200.0f;
    /// <summary>
    /// Seconds between two ground-distance measurements.
    /// </summary>
    protected const float LocalDistanceFromWorldInterval = 0.3f;

    /// <summary>
    /// Clamp range for every FOV passed to SetFOV and for the zoom target.
    /// </summary>
    public const float FOV_MIN = 30.0f;
    public const float FOV_MAX = 90.0f;

    /// <summary>
    /// Render distance multiplies the far plane of culling layers flagged to use it, so 0.4 cuts
    /// them to 40 percent.
    /// </summary>
    public const float RENDERDISTANCE_MIN = 0.4f;
    public const float RENDERDISTANCE_MAX = 1.0f;

    public const int SmallScreenshotWidth = 256;
    public const int SmallScreenshotHeight = 256;

    /// <summary>
    /// While false, GetAxis, GetAxisDeltaX, GetAxisDeltaY and GetButton report zero or false.
    /// </summary>
    protected bool bInputAllowed = true;

    private const float FOV_ZOOM_SPEED = 5.0f;
    /// <summary>
    /// Far plane used for culling layers whose configured distance is zero or negative.
    /// </summary>
    private const float MAX_LAYER_DISTANCE = 3000.0f;

    private float renderDistance = 1.0f;

    /// <summary>
    /// Any live object in this list locks the FOV. SetFOV then leaves the camera FOV and the target
    /// alone unless bOverrideLock is set. Nulls and destroyed Unity objects are pruned on every
    /// SetFOV call.
    /// </summary>
    private List<object> fovHandles = new List<object>();

    /// <summary>
    /// Rooms the camera is inside, in the order they were added. When the active room is removed,
    /// the first remaining entry becomes active.
    /// </summary>
    private List<CameraRoom> insideCameraRooms = new List<CameraRoom>();
    /// <summary>
    /// While this list is non-empty, UpdateCamera skips the active room entirely.
    /// </summary>
    private List<object> disableActiveRoomHandles = new List<object>();

    /// <summary>
    /// Rewired action ids, resolved once in Awake.
    /// </summary>
    private int rewired_LookDeltaX_id;
    private int rewired_LookDeltaY_id;

    /// <summary>
    /// Invoked after the shake offset has been applied to the transform.
    /// </summary>
    public System.Action<GameplayCamera> onPreCull;
    public System.Action<GameplayCamera> onPrePostCull;
    public System.Action<GameplayCamera> onPreRender;
    public System.Action<GameplayCamera> onPostRender;
    public System.Action<GameplayCamera> onPlayerControllerAssigned;
    /// <summary>
    /// Raised by SetLocalPlayerid with the camera's new culling mask.
    /// </summary>
    public System.Action<GameplayCamera, int> onCullingMaskChanged;
    public System.Action<GameplayCamera, RenderTexture> onRenderTextureChanged;

    [Header("Camera settings")]
    [SerializeField]
    private LayerMask cameraCollideMask = default;

    [SerializeField]
    private RectTransform canvasRectTransform = default;

    [SerializeField]
    private UICamera uiCameraPrefab = default;

    [Header("Camera culling")]
    [SerializeField]
    private GameplayCameraLayerCullingData cameraCullingData = default;

    /// <summary>
    /// Hides the inherited Component.camera member with the cached Camera.
    /// </summary>
    protected new Camera camera = default;
    protected PlayerController playerController = default;
    protected CameraFocus cameraFocus = default;
    protected Player player = default;
    protected StudioListener fmodListener = default;

    /// <summary>
    /// The World and Terrain layers, used by the ground-distance raycast.
    /// </summary>
    protected LayerMask worldMask = default;

    /// <summary>
    /// One far distance per Unity layer, all 32 of them, handed to layerCullDistances. Layers
    /// absent from the culling data stay at 0, which Unity treats as the camera's own far plane.
    /// </summary>
    private float[] layerFarPlanes = new float[32];

    #region Shake

    /// <summary>
    /// Held so that starting a new shake can stop the running one.
    /// </summary>
    private Coroutine shakeCoroutine = default;
    /// <summary>
    /// Written by the shake coroutine and applied only around rendering.
    /// </summary>
    private Vector3 shakeOffset = default;
    private Quaternion shakeRotation = default;

    #endregion

    /// <summary>
    /// Time.time of the last ground-distance measurement.
    /// </summary>
    private float localDistanceTime = 0.0f;
    /// <summary>
    /// Last measured distance down to World or Terrain geometry.
    /// </summary>
    protected float localDistanceToWorld = 0.0f;

    #region Room

    /// <summary>
    /// The room whose SetupRoom has been called and whose UnsetupRoom is still pending.
    /// </summary>
    private CameraRoom activeRoom = default;

    #endregion

    #region Indoor/Outdoor

    private GameplayCameraTunnel gameplayCameraTunnel = default;
    private GameplayCameraIndoorOutdoor gameplayCameraIndoorOutdoor = default;

    #endregion

    #region FX

    private GameplayCameraFX gameplayCameraFX = default;

    #endregion

    #region FOV Zoom

    /// <summary>
    /// Player settings from the assigned controller. While null, FOV changes are not saved and the
    /// look deltas return zero.
    /// </summary>
    private SavePlayerSettingsData settingsData = default;

    private int rewired_fovZoom_ID = default;
    private float defaultFOV = 0.0f;
    /// <summary>
    /// Value the current FOV eases toward every frame in UpdateFOV.
    /// </summary>
    private float targetFOV = 0.0f;

    #endregion

    #region UI

    /// <summary>
    /// A separate instance created from the prefab in Awake and destroyed in OnDestroy. SetViewRect
    /// keeps its view rect in step with this camera.
    /// </summary>
    private UICamera uiCamera = default;

    #endregion

    /// <summary>
    /// Waits for persistent content to load, instantiates the camera prefab and hands it to
    /// onCreated. If the prefab is missing or instantiation fails, the callback never runs.
    /// </summary>
    public static void CreateGameplayCamera(System.Action<GameplayCamera> onCreated)
    {
        UnitySingleton<PersistentContentManager>.Instance.AwaitLoad(() =>
        {
            GameplayCamera gameplayCameraPrefab = UnitySingleton<PersistentContentManager>.Instance.GetGameplayCameraPrefab();
            if(gameplayCameraPrefab)
            {
                GameplayCamera gameplayCamera = Instantiate(gameplayCameraPrefab);
                if(gameplayCamera)
                {
                    // Parks the new camera high above the world, pitched straight down, until a
                    // focus or room takes over.
                    gameplayCamera.transform.position = Vector3.up * 400.0f;
                    gameplayCamera.transform.eulerAngles = new Vector3(90.0f, 0.0f, 0.0f);

                    onCreated?.Invoke(gameplayCamera);
                }
            }
        });
    }

    #region MonoBehavior

    /// <summary>
    /// Caches components and Rewired action ids, and makes the camera's inspector FOV both the
    /// current and target value. It then applies saved graphics settings. settingsData is still
    /// null at this point, so no FOV is saved yet.
    /// </summary>
    protected virtual void Awake()
    {
        camera = GetComponent<Camera>();
        // An event mask of zero means no layers receive mouse events from this camera.
        camera.eventMask = 0;
        defaultFOV = camera.fieldOfView;
        fmodListener = GetComponent<StudioListener>();
        rewired_LookDeltaX_id = ReInput.mapping.GetActionId("LookDeltaX");
        rewired_LookDeltaY_id = ReInput.mapping.GetActionId("LookDeltaY");

        defaultFOV = camera.fieldOfView;

        // A default Quaternion is all zeros, not a valid rotation. OnPreCull multiplies by this
        // value, so it must start as identity.
        shakeRotation = Quaternion.identity;
        SetFOV(defaultFOV, bSetTargetFOV: true, bSave: true);

        worldMask = LayerMask.GetMask("World", "Terrain");

        gameplayCameraTunnel = GetComponent<GameplayCameraTunnel>();

        gameplayCameraIndoorOutdoor = GetComponent<GameplayCameraIndoorOutdoor>();

        gameplayCameraFX = GetComponent<GameplayCameraFX>();

        OnApplySettings();

        #region FOV Zoom

        rewired_fovZoom_ID = ReInput.mapping.GetActionId("FovZoom");

        #endregion

        #region UI

        if (uiCameraPrefab)
        {
            uiCamera = Instantiate(uiCameraPrefab);
        }

        #endregion
    }

    /// <summary>
    /// Rebuilds the per-layer far planes from the culling data. For example, with renderDistance
    /// 0.6, a flagged layer at distance 500 gets 300. A flagged layer at distance 0 gets 3000 times
    /// 0.6, which is 1800. An unflagged layer at distance 0 gets 3000.
    /// </summary>
    private void UpdateCulling ()
    {
        if( !camera
            || cameraCullingData == null )
        {
            return;
        }

        CameraCullingLayer[] cameraCullingLayers = cameraCullingData.GetCameraCullingLayers();

        float defaultFarPlane = MAX_LAYER_DISTANCE;
        for( int i = 0; i < cameraCullingLayers.Length; i++ )
        {
            CameraCullingLayer cameraCullingLayer = cameraCullingLayers[i];

            int layerIndex = cameraCullingLayer.layer.LayerIndex;

            float layerFarPlane = cameraCullingLayer.distance <= 0 ? defaultFarPlane : cameraCullingLayer.distance;

            if( cameraCullingLayer.bUseRenderDistance == false )
            {
                layerFarPlanes[layerIndex] = layerFarPlane;
                continue;
            }

            layerFarPlanes[layerIndex] = layerFarPlane * renderDistance;
        }

        camera.layerCullDistances = layerFarPlanes;
    }

    /// <summary>
    /// Registers with the camera manager and subscribes to settings changes. OnDisable undoes both.
    /// </summary>
    private void OnEnable()
    {
        if(UnitySingleton<GameplayCameraManager>.Instance)
        {
            UnitySingleton<GameplayCameraManager>.Instance.Assign(this);
        }

        SaveGameManager.onApplySettings += OnApplySettings;
    }

    private void OnDisable()
    {
        if(UnitySingleton<GameplayCameraManager>.InstanceExists)
        {
            UnitySingleton<GameplayCameraManager>.Instance.Unassign(this);
        }

        SaveGameManager.onApplySettings -= OnApplySettings;
    }

    /// <summary>
    /// Tears down the UI camera instance and the active room's setup before releasing this object.
    /// </summary>
    private void OnDestroy()
    {
        if(uiCamera)
        {
            Destroy(uiCamera.gameObject);
        }

        if(activeRoom)
        {
            activeRoom.UnsetupRoom(this);
            activeRoom = null;
        }

        Addressables.ReleaseInstance(gameObject);
    }

    protected virtual void OnValidate()
    {
    }

    #endregion

    /// <summary>
    /// Every room is recorded, but it is only activated if no room is active yet, so later rooms
    /// wait in the list. A duplicate add stores a second entry, and each RemoveRoom call removes
    /// just one.
    /// </summary>
    public void AddRoom(CameraRoom cameraRoom)
    {
        insideCameraRooms.Add(cameraRoom);
        if(!activeRoom)
        {
            activeRoom = cameraRoom;
            activeRoom.SetupRoom(this);
        }
    }

    /// <summary>
    /// Only removing the active room changes anything visible: that room is unset and the first
    /// remaining entry is set up. Removing a room that is not in the list does nothing.
    /// </summary>
    public void RemoveRoom(CameraRoom cameraRoom)
    {
        if( insideCameraRooms.Remove(cameraRoom)
            && activeRoom
            && activeRoom == cameraRoom )
        {
            activeRoom.UnsetupRoom(this);
            activeRoom = null;

            if( insideCameraRooms.Count > 0 )
            {
                activeRoom = insideCameraRooms[0];
                activeRoom.SetupRoom(this);
            }
        }
    }

    /// <summary>
    /// Renders one frame at full view rect into a 256 by 256 texture and reads it back as raw RGB24
    /// bytes, 256 times 256 times 3, which is 196608. Afterward it restores the view rect and the
    /// screen target. The UI camera and canvas scaler follow the rect change for the duration of
    /// the call.
    /// </summary>
    public byte[] TakeSmallScreenShot()
    {
        Rect oldCameraRect = camera.rect;

        SetViewRect(new Rect(0.0f, 0.0f, 1.0f, 1.0f));

        RenderTexture renderTexture = new RenderTexture(SmallScreenshotWidth, SmallScreenshotHeight, 16);
        camera.targetTexture = renderTexture;

        Texture2D texture2D = new Texture2D(SmallScreenshotWidth, SmallScreenshotHeight, TextureFormat.RGB24, false);
        texture2D.name = "Screenshot";

        camera.Render();

        // ReadPixels reads from the active render texture, so that texture has to be made active
        // first.
        RenderTexture.active = renderTexture;
        texture2D.ReadPixels(new Rect(0.0f, 0.0f, SmallScreenshotWidth, SmallScreenshotHeight), 0, 0);

        // Cleared so later frames render to the screen again.
        camera.targetTexture = null;
        RenderTexture.active = null;

        SetViewRect(oldCameraRect);

        renderTexture.Release();
        Destroy(renderTexture);

        // Uncompressed pixel rows with no image header.
        byte[] rawTextureData = texture2D.GetRawTextureData();
        Destroy(texture2D);

        return rawTextureData;
    }

    #region Shake

    /// <summary>
    /// Starting a shake cancels any running one. The old offsets stay in place until the new
    /// coroutine writes its first frame.
    /// </summary>
    public void Shake(CameraShakeSettings cameraShake)
    {
        if (shakeCoroutine != null)
        {
            StopCoroutine(shakeCoroutine);
        }

        shakeCoroutine = StartCoroutine(ShakeEnumerator(cameraShake));
    }

    /// <summary>
    /// Runs two phases. The first lasts duration and picks a fresh random offset, plus pitch and
    /// roll of up to pow degrees, each frame. It scales that jitter by elapsed time over
    /// buildUpTime, and since Lerp clamps, it reaches full strength after buildUpTime. The second
    /// phase fades the jitter to zero over buildUpTime. For example, with duration 1 and
    /// buildUpTime 0.25, strength is 40 percent at 0.1 s and full from 0.25 s to 1 s, then fades
    /// over the next 0.25 s.
    /// </summary>
    private IEnumerator ShakeEnumerator(CameraShakeSettings cameraShake)
    {
        float time = Time.time;
        while ((Time.time - time) < cameraShake.duration)
        {
            Vector3 newVec = Random.insideUnitSphere * cameraShake.pow;

            Quaternion newRot = Quaternion.AngleAxis(Random.value * cameraShake.pow, Vector3.right);
            newRot *= Quaternion.AngleAxis(Random.value * cameraShake.pow, Vector3.forward);

            float lerpProgress = (Time.time - time) / cameraShake.buildUpTime;

            shakeOffset = Vector3.Lerp(Vector3.zero, newVec, lerpProgress);
            shakeRotation = Quaternion.Slerp(Quaternion.identity, newRot, lerpProgress);

            yield return null;
        }

        time = Time.time;
        while ((Time.time - time) < cameraShake.buildUpTime)
        {
            Vector3 newVec = Random.insideUnitSphere * cameraShake.pow;

            Quaternion newRot = Quaternion.AngleAxis(Random.value * cameraShake.pow, Vector3.right);
            newRot *= Quaternion.AngleAxis(Random.value * cameraShake.pow, Vector3.forward);

            float lerpProgress = (Time.time - time) / cameraShake.buildUpTime;

            shakeOffset = Vector3.Lerp(newVec, Vector3.zero, lerpProgress);
            shakeRotation = Quaternion.Slerp(newRot, Quaternion.identity, lerpProgress);

            yield return null;
        }

        // Reset so OnPreCull adds nothing once the shake ends.
        shakeOffset = Vector3.zero;
        shakeRotation = Quaternion.identity;
    }

    #endregion

    #region FOV Zoom

    private void Update()
    {
        UpdateFOV();
    }

    /// <summary>
    /// Works only for a local controller that has an input manager and a Rewired player. The zoom
    /// axis moves the target by 5 degrees per unit per frame, clamped to 30 to 90. The FOV then
    /// eases toward it by deltaTime times 5. For example, FOV 60, target 80 and deltaTime 0.02 give
    /// 62. bOverrideLock is passed as true, so this easing still runs while the FOV is locked. The
    /// value is saved only while zooming is allowed.
    /// </summary>
    private void UpdateFOV()
    {
        if(player == null)
        {
            return;
        }

        if( !playerController
            || !playerController.IsLocal() )
        {
            return;
        }

        PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
        if(!playerControllerInputManager)
        {
            return;
        }

        bool bGameplayInputEnabled = playerControllerInputManager.IsGameplayInputEnabled();
        bool bFovChangeAllowed = cameraFocus ? cameraFocus.IsFOVChangeAllowed() : true;

        if( bGameplayInputEnabled
            && bFovChangeAllowed )
        {
            float axis = player.GetAxis(rewired_fovZoom_ID);
            targetFOV -= axis * FOV_ZOOM_SPEED;
            targetFOV = Mathf.Clamp(targetFOV, FOV_MIN, FOV_MAX);
        }

        float fov = GetFOV();
        fov = Mathf.Lerp(fov, targetFOV, Time.deltaTime * FOV_ZOOM_SPEED);

        SetFOV(fov, false, bGameplayInputEnabled && bFovChangeAllowed, true);
    }

    #endregion

    #region Forward

    /// <summary>
    /// Shake is added just before culling and removed in OnPostRender, so Update and LateUpdate
    /// code only ever sees the unshaken pose.
    /// </summary>
    private void OnPreCull()
    {
        transform.position += shakeOffset;
        transform.rotation *= shakeRotation;

        onPreCull?.Invoke(this);
        onPrePostCull?.Invoke(this);
    }

    private void OnPreRender()
    {
        onPreRender?.Invoke(this);
    }

    private void OnPostRender()
    {
        transform.position -= shakeOffset;
        // Right-multiplying by the inverse undoes the right-multiplication done in OnPreCull.
        transform.rotation *= Quaternion.Inverse(shakeRotation);

        onPostRender?.Invoke(this);
    }

    #endregion

    public void ResetSettings()
    {
        SetFOV(defaultFOV, bSetTargetFOV: true);
    }

    /// <summary>
    /// Graphics data is applied whenever it exists. The FOV comes from player settings only after
    /// they have loaded, and saving writes back the same clamped value.
    /// </summary>
    private void OnApplySettings()
    {
        SaveGraphicsData saveGraphicsData = SaveGameManager.Instance.GetGraphicsData();
        if(saveGraphicsData != null)
        {
            SetRenderDistance(saveGraphicsData.renderDistance);
            SetOcclusionCulling(saveGraphicsData.bOcclusionCulling);
            SetHDRAllowed(saveGraphicsData.bAllowHDR);
        }

        if(settingsData != null)
        {
            SetFOV(settingsData.Fov, bSetTargetFOV: true, bSave: true);
        }
    }

    /// <summary>
    /// Can succeed only once; a second call with a controller already set logs an error and keeps
    /// the first. Current settings and the current Rewired player are applied immediately, and
    /// events catch later loads. Passing null leaves the slot empty, so a later call can still
    /// assign.
    /// </summary>
    public void AssignPlayerController(PlayerController playerController)
    {
        if( !this.playerController )
        {
            this.playerController = playerController;
            if(playerController)
            {
                SavePlayerSettingsData savePlayerSettingsData = playerController.GetPlayerSettings();
                if(savePlayerSettingsData != null)
                {
                    OnSettingLoaded(savePlayerSettingsData);
                }

                playerController.onSettingsDataLoaded += OnSettingLoaded;

                PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
                if(playerControllerInputManager)
                {
                    player = playerControllerInputManager.GetRewiredPlayer();
                    if(player != null)
                    {
                        OnRewiredPlayerAssigned(player);
                    }

                    playerControllerInputManager.onRewiredPlayerAssigned += OnRewiredPlayerAssigned;
                }

                onPlayerControllerAssigned?.Invoke(this);
            }
        }
        else
        {
            Debug.LogError("Already assigned player controller");
        }
    }

    private void OnRewiredPlayerAssigned(Player player)
    {
        this.player = player;
    }

    private void OnSettingLoaded(SavePlayerSettingsData settingsData)
    {
        this.settingsData = settingsData;
        OnApplySettings();
    }

    private void LateUpdate()
    {
        UpdateCamera();
        UpdateLocalDistanceToWorld();
    }

    /// <summary>
    /// When a room is active and allowed, the room places the camera. The focus still runs its
    /// UpdateCamera, but the room's pose is written back afterward, so the room decides the final
    /// pose. Without a room, the focus alone moves the camera.
    /// </summary>
    private void UpdateCamera()
    {
        bool bUpdateRoom = activeRoom
        && IsActiveRoomAllowed();

        Vector3 pos = new Vector3();
        Quaternion rot = new Quaternion();
        if( bUpdateRoom )
        {
            activeRoom.UpdateCamera(this);

            pos = transform.position;
            rot = transform.rotation;
        }

        if(cameraFocus)
        {
            cameraFocus.UpdateCamera(this);
        }

        if( bUpdateRoom )
        {
            transform.position = pos;
            transform.rotation = rot;
        }
    }

    /// <summary>
    /// Every 0.3 s, casts down up to 200 units against World and Terrain. For example, a camera at
    /// y 50 over ground at y 10 stores 40. A miss below y 0 stores 0, and a miss above it keeps the
    /// old value.
    /// </summary>
    private void UpdateLocalDistanceToWorld()
    {
        float time = Time.time;
        if (time - localDistanceTime >= LocalDistanceFromWorldInterval)
        {
            localDistanceTime = Time.time;
            float localDist = localDistanceToWorld;

            if (Physics.Raycast(transform.position, Vector3.down, out RaycastHit hitInfo, MaxLocalDistanceFromWorld, worldMask))
            {
                localDist = hitInfo.distance;
            }
            else if (transform.transform.position.y < 0.0f)
            {
                localDist = 0.0f;
            }

            localDistanceToWorld = localDist;
        }
    }

    public void EnableInput()
    {
        bInputAllowed = true;
    }

    public void DisableInput()
    {
        bInputAllowed = false;
    }

    public LayerMask GetCollisionLayerMask()
    {
        return cameraCollideMask;
    }

    public CameraFocus GetCameraFocus()
    {
        return cameraFocus;
    }

    /// <summary>
    /// Reports this component's enabled flag.
    /// </summary>
    public bool IsUpdateInput()
    {
        return enabled;
    }

    /// <summary>
    /// Clamps the value, so 1.5 becomes 1.0 and 0.2 becomes 0.4, then rebuilds the layer culling.
    /// </summary>
    public void SetRenderDistance(float renderDistance)
    {
        this.renderDistance = Mathf.Clamp(renderDistance, RENDERDISTANCE_MIN, RENDERDISTANCE_MAX);

        UpdateCulling();
    }

    public GameplayCameraTunnel GetGameplayCameraTunnel()
    {
        return gameplayCameraTunnel;
    }

    public GameplayCameraIndoorOutdoor GetGameplayCameraIndoorOutdoor()
    {
        return gameplayCameraIndoorOutdoor;
    }

    /// <summary>
    /// The old focus is always unfocused before it is replaced. Setting the same focus again
    /// unfocuses it and then focuses it again.
    /// </summary>
    public void SetCameraFocus(CameraFocus cameraFocus)
    {
        if(this.cameraFocus != null)
        {
            this.cameraFocus.OnUnfocus(this);
        }

        this.cameraFocus = cameraFocus;

        if(this.cameraFocus != null)
        {
            this.cameraFocus.OnFocus(this);
        }
    }

    public void SetOcclusionCulling(bool bOcclusionEnabled)
    {
        if(camera)
        {
            camera.useOcclusionCulling = bOcclusionEnabled;
        }
    }

    public void SetHDRAllowed(bool bAllowHDR)
    {
        if(camera)
        {
            camera.allowHDR = bAllowHDR;
        }
    }

    /// <summary>
    /// Tests against the frustum of the camera passed in, which need not be this one.
    /// </summary>
    public bool IsVisible(Vector3 pos, Vector3 boundSize, Camera camera)
    {
        Bounds bounds = new Bounds(pos, boundSize);

        Plane[] planes = GeometryUtility.CalculateFrustumPlanes(camera);

        return GeometryUtility.TestPlanesAABB(planes, bounds);
    }

    /// <summary>
    /// The Unity object converts to true while a focus exists.
    /// </summary>
    public bool IsTargeting()
    {
        return cameraFocus;
    }

    /// <summary>
    /// Maps a zero-based id to layers Player1 to Player4; for example, id 1 selects Player2. The
    /// camera's own layer is set to it, all four player layers are hidden, and then only its own is
    /// shown again. The FMOD listener number comes from the manager's camera count minus one, not
    /// from the id.
    /// </summary>
    public void SetLocalPlayerid(int localPlayerid)
    {
        if(camera)
        {
            int playerid1Layer = LayerMask.NameToLayer("Player" + 1.ToString());
            int playerid2Layer = LayerMask.NameToLayer("Player" + 2.ToString());
            int playerid3Layer = LayerMask.NameToLayer("Player" + 3.ToString());
            int playerid4Layer = LayerMask.NameToLayer("Player" + 4.ToString());
            int playeridLayer = LayerMask.NameToLayer("Player" + (localPlayerid + 1).ToString());

            gameObject.layer = playeridLayer;

            camera.cullingMask &= ~(1 << playerid1Layer);
            camera.cullingMask &= ~(1 << playerid2Layer);
            camera.cullingMask &= ~(1 << playerid3Layer);
            camera.cullingMask &= ~(1 << playerid4Layer);

            camera.cullingMask |= (1 << playeridLayer);

            if(fmodListener)
            {
                fmodListener.ListenerNumber = UnitySingleton<GameplayCameraManager>.Instance.Count() - 1;
                fmodListener.enabled = true;
            }

            onCullingMaskChanged?.Invoke(this, camera.cullingMask);
        }
    }

    /// <summary>
    /// Applies the inspector FOV captured in Awake under the given save, target and lock flags.
    /// </summary>
    public void SetFOVToDefault(bool bSave, bool bSetTarget, bool bOverrideLock = false)
    {
        SetFOV(defaultFOV, bSetTarget, bSave, bOverrideLock);
    }

    /// <summary>
    /// Applies the saved FOV only when no lock handles are held and settings have loaded. Handles
    /// not yet pruned still count here. The save itself is not rewritten.
    /// </summary>
    public void SetFOVToSave()
    {
        if( fovHandles.Count == 0
            && settingsData != null )
        {
            SetFOV(settingsData.Fov, bSetTargetFOV: true, false);
        }
    }

    /// <summary>
    /// Clamps the value and prunes dead handles. Unless the lock is overridden, a held lock leaves
    /// the camera FOV and the target unchanged, but bSave still stores the clamped value. For
    /// example, SetFOV(120) with no locks puts 90 into the camera, the target and the save.
    /// </summary>
    public void SetFOV(float fov, bool bSetTargetFOV = true, bool bSave = true, bool bOverrideLock = false)
    {
        fov = Mathf.Clamp(fov, FOV_MIN, FOV_MAX);

        // The Unity equality check also catches owners that were destroyed without unlocking, so
        // they stop holding the lock.
        fovHandles.RemoveAll(x => x == null || (x is UnityEngine.Object unityObject && unityObject == null));

        bool bFOVLocked = bOverrideLock == false
        && fovHandles.Count > 0;

        if( bFOVLocked == false
            && camera )
        {
            camera.fieldOfView = fov;
        }

        if( settingsData != null
            && bSave )
        {
            settingsData.Fov = fov;
        }

        if( bSetTargetFOV
            && bFOVLocked == false )
        {
            targetFOV = fov;
        }
    }

    /// <summary>
    /// A handle added twice needs two EnableActiveRoom calls, because List.Remove drops one entry
    /// per call.
    /// </summary>
    public void DisableActiveRoom(object handle)
    {
        disableActiveRoomHandles.Add(handle);
    }

    public void EnableActiveRoom(object handle)
    {
        disableActiveRoomHandles.Remove(handle);
    }

    /// <summary>
    /// Locks nest the same way: each LockFOV needs its own UnlockFOV with the same handle.
    /// </summary>
    public void LockFOV(object handle)
    {
        fovHandles.Add(handle);
    }

    public void UnlockFOV(object handle)
    {
        fovHandles.Remove(handle);
    }

    public void SetRenderingEnabled(bool bEnabled)
    {
        if(camera)
        {
            camera.enabled = bEnabled;
        }
    }

    public float GetFOV()
    {
        if(camera)
        {
            return camera.fieldOfView;
        }

        return defaultFOV;
    }

    public Camera GetCamera()
    {
        return camera;
    }

    /// <summary>
    /// Keeps the UI camera and the canvas scaler in step with the viewport. The canvas matches
    /// height unless IsShouldMatchHeight says otherwise.
    /// </summary>
    public void SetViewRect(Rect rect)
    {
        if(camera)
        {
            camera.rect = rect;
        }

        if(uiCamera)
        {
            uiCamera.SetViewRect(rect);
        }

        if(canvasRectTransform)
        {
            CanvasScaler canvasScaler = canvasRectTransform.GetComponent<CanvasScaler>();
            if(canvasScaler)
            {
                canvasScaler.matchWidthOrHeight = IsShouldMatchHeight() ? 1.0f : 0.0f;
            }
        }
    }

    /// <summary>
    /// Requires a Rewired player whenever input is allowed. Absolute axes are converted to relative
    /// ones with the given multiplier.
    /// </summary>
    public float GetAxis(string name, float absoluteToRelMult = 50.0f)
    {
        if(!bInputAllowed)
        {
            return 0.0f;
        }

        return player.GetAxisRelative(name, absoluteToRelMult);
    }

    /// <summary>
    /// Scaled by the player's sensitivity, and zero until player settings load.
    /// </summary>
    public float GetAxisDeltaX()
    {
        if (!bInputAllowed || settingsData == null)
        {
            return 0.0f;
        }

        return player.GetAxisRelative(rewired_LookDeltaX_id, 50.0f) * settingsData.sensitivity;
    }

    /// <summary>
    /// Scaled like the X delta and negated when bLookInvertY is set.
    /// </summary>
    public float GetAxisDeltaY()
    {
        if (!bInputAllowed || settingsData == null)
        {
            return 0.0f;
        }

        float axisY = player.GetAxisRelative(rewired_LookDeltaY_id, 50.0f) * settingsData.sensitivity;
        if (settingsData.bLookInvertY)
        {
            axisY *= -1.0f;
        }

        return axisY;
    }

    public bool GetButton(string name)
    {
        if (!bInputAllowed)
        {
            return false;
        }

        return player.GetButton(name);
    }

    private bool IsActiveRoomAllowed()
    {
        return disableActiveRoomHandles.Count == 0;
    }

    public PlayerController GetPlayerController()
    {
        return playerController;
    }

    public StudioListener GetStudioListener()
    {
        return fmodListener;
    }

    public UICamera GetUICamera()
    {
        return uiCamera;
    }

    /// <summary>
    /// Matches width only for a non-square rect exactly 0.5 wide. A side-by-side split of 0.5 by 1
    /// matches width. Full screen at 1 by 1 and a stacked split of 1 by 0.5 both match height.
    /// </summary>
    public bool IsShouldMatchHeight()
    {
        if(camera)
        {
            if(camera.rect.width != camera.rect.height)
            {
                return !(camera.rect.width == 0.5f);
            }

            return true;
        }

        return true;
    }

    public float GetLocalDistanceFromWorld()
    {
        return localDistanceToWorld;
    }

    /// <summary>
    /// Without a focus, character cutoff defaults to on.
    /// </summary>
    public bool IsUsingCharacterCutoff()
    {
        if (!cameraFocus)
        {
            return true;
        }

        return cameraFocus.IsUsingCharacterCutoff();
    }

    public GameplayCameraFX GetGameplayCameraFX()
    {
        return gameplayCameraFX;
    }

    public RectTransform GetCanvasRectTransform()
    {
        return canvasRectTransform;
    }
}
