/*
 * Drives a full-map orthographic camera that renders into its own 1920×1080 render texture. While
 * a player controller is set, that player's gameplay camera stops rendering, and OnDestroy turns
 * it back on. Before each cull, the icon renderer and navigation renderer draw for that player.
 * Public methods pan, focus and zoom the camera. Panning is clamped to ±2000 on X and Z, and size
 * is clamped to a range derived from the starting orthographic size. Default restores the position
 * and size captured in Awake.
 */
using FMODUnity;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

[DisallowMultipleComponent, RequireComponent(typeof(Camera))]
public class MapCamera : MonoBehaviour
{
    /// <summary>
    /// ZoomMinScale divides the starting size and ZoomMaxScale multiplies it: a starting size of
    /// 100 gives a range of 20 to 200.
    /// </summary>
    const float ZoomMinScale = 5.0f;
    const float ZoomMaxScale = 2.0f;
    const float MaxXZ = 2000.0f;
    const int Width = 1920;
    const int Height = 1080;

    [SerializeField]
    RectTransform canvasRectTransform;

    new Camera camera;
    float defaultSize;
    float zoomMaxSize;
    float zoomMinSize;
      Vector3 defaultPosition;
    RenderTexture renderTexture;
    PlayerController playerController;
    MinimapNavigationRenderer navigationRenderer;
    /// <summary>
    /// The time of Awake, used in OnPreCull to tell whether 0.1 seconds have passed since the
    /// camera started.
    /// </summary>
    float initTime;

    private void Awake()
    {
        // The texture has a 24-bit depth buffer and is released in OnDestroy.
        renderTexture = new RenderTexture(Width, Height, 24);

        camera = GetComponent<Camera>();
        camera.targetTexture = renderTexture;
        defaultSize = camera.orthographicSize;
        defaultPosition = camera.transform.position;
        zoomMinSize = defaultSize / ZoomMinScale;
        zoomMaxSize = defaultSize * ZoomMaxScale;

        navigationRenderer = MinimapNavigationRenderer.FindObjectOfType<MinimapNavigationRenderer>();

        initTime = Time.time;
    }

    private void OnDestroy()
    {
        if (renderTexture)
        {
            renderTexture.Release();
        }

        if (playerController)
        {
            GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
            if (gameplayCamera)
            {
                gameplayCamera.SetRenderingEnabled(true);
            }
        }


    }

    private void OnPreCull()
    {
        // Nothing is drawn until SetPlayerController has supplied a controller.
        if(playerController == null || !camera)
        {
            return;
        }

        if(MinimapIconRenderer.Instance)
        {
            // The last argument stays false for the first 0.1 seconds after Awake and is true from
            // then on.
            MinimapIconRenderer.Instance.RenderIcons(playerController, camera, false, Time.time - initTime >= 0.1f);
        }

        if(navigationRenderer)
        {
            navigationRenderer.RenderNavigation(playerController);
        }
    }

    public void Default()
    {
        if (camera)
        {
            camera.transform.position = defaultPosition;
            camera.orthographicSize = defaultSize;
        }
    }

    public void ZoomDelta(float delta)
    {
        if (camera)
        {
            // Subtracting the delta makes a positive delta shrink the orthographic size and zoom
            // in: size 50 with delta 10 becomes 40 before clamping.
            SetZoom(camera.orthographicSize - delta);
        }
    }

    public void SetZoom(float zoom)
    {
        if (camera)
        {
            // Clamping to the range computed in Awake keeps both direct calls and ZoomDelta calls
            // inside 1/5 to 2 times the starting size.
            camera.orthographicSize = Mathf.Clamp(zoom, zoomMinSize, zoomMaxSize);
        }
    }

    public void SetCullingMask(int mask)
    {
        if (camera)
        {
            camera.cullingMask = mask;
        }
    }

    public void SetPlayerController(PlayerController playerController)
    {
        this.playerController = playerController;

        if(playerController)
        {
            GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
            if(gameplayCamera)
            {
                // Turning off the gameplay camera leaves this camera as the one rendering for the
                // player; OnDestroy turns it back on.
                gameplayCamera.SetRenderingEnabled(false);
            }
        }
    }

    public void Focus(Vector2 position, bool bZoom = false)
    {
        if (camera)
        {
            Vector3 worldPosition = camera.transform.position;
            worldPosition.x = position.x;
            // The 2D position is mapped onto world X and Z, while the camera keeps its height;
            // unlike MoveDelta, no ±MaxXZ clamp is applied here.
            worldPosition.z = position.y;
            camera.transform.position = worldPosition;

            if(bZoom)
            {
                // zoomMinSize is the smallest orthographic size, so this zooms fully in on the
                // focused point.
                SetZoom(zoomMinSize);
            }
        }
    }

    public void MoveDelta(Vector2 moveDelta)
    {
        if(camera)
        {
            Vector3 worldPosition = camera.transform.position;
            worldPosition.x += moveDelta.x;
            worldPosition.z += moveDelta.y;

            // Each axis is clamped separately, so a move that pushes past the edge still slides
            // along the other axis.
            worldPosition.x = Mathf.Clamp(worldPosition.x, -MaxXZ, MaxXZ);
            worldPosition.z = Mathf.Clamp(worldPosition.z, -MaxXZ, MaxXZ);

            camera.transform.position = worldPosition;
        }
    }

    public Vector3 ScreenToWorld(Vector3 screen)
    {
        if(camera)
        {
            return camera.ScreenToWorldPoint(screen);
        }

        // Without a camera this returns the zero vector, which callers cannot tell apart from a
        // real result at the origin.
        return Vector3.zero;
    }

    public Vector3 WorldToScreen(Vector3 world)
    {
        if(camera)
        {
            return camera.WorldToScreenPoint(world);
        }

        return Vector3.zero;
    }

    public RenderTexture GetRenderTexture()
    {
        return renderTexture;
    }

    public RectTransform GetCanvasRectTransform()
    {
        return canvasRectTransform;
    }

    public Camera GetCamera()
    {
        return camera;
    }
}
