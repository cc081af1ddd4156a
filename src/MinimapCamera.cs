/*
 * A minimap camera that follows a player. It is loaded through Addressables and renders into a
 * 512×512 floating-point render texture. CreateMinimapCamera instantiates the prefab and hands
 * back the component with its player controller set. Enabling the camera registers it with
 * MinimapCameraManager and disabling unregisters it. Each LateUpdate it moves above the target at
 * a fixed height, widens its orthographic size as smoothed movement speed rises, eases its yaw
 * toward the gameplay camera, and reports that yaw to the player controller. The camera's render
 * callbacks are re-exposed as actions that other code can hook.
 */
using FMODUnity;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.ResourceManagement.AsyncOperations;

[RequireComponent(typeof(Camera))]
public class MinimapCamera : MonoBehaviour
{
    const int RenderTexture_Width = 512;
    const int RenderTexture_Height = 512;
    /// <summary>
    /// Smoothed per-frame movement at or below 0.3 gives the smallest size, and movement of 1.3 or
    /// more gives the largest.
    /// </summary>
    const float ZoomSpeedDst_Min = 0.3f;
    const float ZoomSpeedDst_Max = 1;

    const float ZoomSizeMin = 100.0f;
    const float ZoomSizeMax = 200.0f;

    public System.Action<MinimapCamera> onPreCull;
    public System.Action<MinimapCamera> onPreRender;
    public System.Action<MinimapCamera> onPostRender;

    static public void CreateMinimapCamera(PlayerController playerController, System.Action<MinimapCamera> onCreated)
    {
        AsyncOperationHandle<GameObject> handle = Addressables.InstantiateAsync("Game/Prefabs/Camera/MinimapCamera.prefab");
        handle.Completed += (x) =>
        {
            MinimapCamera minimapCamera = x.Result.GetComponent<MinimapCamera>();
            // The controller is set before onCreated runs, so the callback can read it through
            // GetPlayerController.
            minimapCamera.playerController = playerController;

            onCreated?.Invoke(minimapCamera);
        };
    }

    PlayerController playerController;

    float previousSpeed;

    const float HEIGHT = 1980.0f;

    Transform target;
    new Camera camera;
    RenderTexture renderTexture;

    void Awake()
    {
        camera = gameObject.GetComponent<Camera>();
        camera.depthTextureMode = DepthTextureMode.None;
        // The texture has an 8-bit depth buffer and a packed float colour format, and is released
        // in OnDestroy.
        renderTexture = new RenderTexture(RenderTexture_Width, RenderTexture_Height, 8, RenderTextureFormat.RGB111110Float, RenderTextureReadWrite.Default);

        if (camera)
        {
            camera.targetTexture = renderTexture;
        }
    }

    private void OnEnable()
    {
        if(MinimapCameraManager.Instance)
        {
            MinimapCameraManager.Instance.Assign(this);
        }
    }

    private void OnDisable()
    {
        if(MinimapCameraManager.InstanceExists)
        {
            MinimapCameraManager.Instance.Unassign(this);
        }
    }

    private void OnDestroy()
    {
        if(renderTexture)
        {
            renderTexture.Release();
        }

        // Releasing through Addressables pairs with the InstantiateAsync call in
        // CreateMinimapCamera.
        Addressables.ReleaseInstance(gameObject);
    }

    void LateUpdate()
    {
        // The camera stays still until both a target and a controller are set, and also while the
        // controller has no gameplay camera.
        if(target && playerController)
        {
            GameplayCamera cam = playerController.GetGameplayCamera();
            if (!cam)
            {
                return;
            }
            var pos = transform.position;
            pos.x = target.position.x;
            pos.z = target.position.z;
            pos.y = HEIGHT;

            var delta = pos - transform.position;

            // This is the distance moved since last frame, with height pinned to HEIGHT, so it
            // acts as a per-frame speed.
            var dist = delta.magnitude;

            // Using Time.deltaTime as the blend factor moves the smoothed value only part way
            // toward the new distance each frame, which damps sudden jumps.
            previousSpeed = Mathf.Lerp(previousSpeed, dist, Time.deltaTime);

            // Subtracting the minimum and clamping maps the smoothed speed onto a 0 to 1 blend.
            var zoomBlend = Mathf.Clamp(previousSpeed - ZoomSpeedDst_Min, 0.0f, 1.0f);

            // For example, a smoothed speed of 0.8 gives zoomBlend 0.5 and a size of 150.
            camera.orthographicSize = Mathf.Lerp(ZoomSizeMin, ZoomSizeMax, zoomBlend);

            transform.position = pos;

            Vector3 euler = transform.eulerAngles;
            // LerpAngle takes the shorter way around 360 degrees; at 60 frames per second, a
            // factor of about 0.17 covers roughly a sixth of the remaining gap each frame.
            euler.y = Mathf.LerpAngle(euler.y, cam.transform.eulerAngles.y, Time.deltaTime * 10.0f);
            transform.eulerAngles = euler;

            playerController.UpdateMinimapNorthAngle(euler.y);
        }
    }

    private void OnPreCull()
    {
        onPreCull?.Invoke(this);
    }

    private void OnPreRender()
    {
        onPreRender?.Invoke(this);
    }

    private void OnPostRender()
    {
        onPostRender?.Invoke(this);
    }

    public void SetTargetTransform(Transform target)
    {
        this.target = target;
    }

    public Camera GetCamera()
    {
        return camera;
    }

    public RenderTexture GetRenderTexture()
    {
        // This returns the camera's current target texture, not the renderTexture field.
        return camera.targetTexture;
    }

    public PlayerController GetPlayerController()
    {
        return playerController;
    }
}
