/*
 * Tracks the active gameplay cameras, lays out their split-screen viewports and relays each
 * camera's render events to shared listeners. Assign and Unassign add or remove a camera and hook
 * or unhook its pre-cull, pre-post-cull, pre-render and post-render events. They then recompute
 * the viewports and the FMOD listener count. Viewports are also recomputed when settings are
 * applied, using the split-screen mode from the saved options. Listeners subscribe through the
 * public HawkAction fields.
 */
using FMOD.Studio;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[DisallowMultipleComponent]
[UnitySingletonAttribute(UnitySingletonAttribute.Type.Game, false, "", false, true)]
public class GameplayCameraManager : UnitySingleton<GameplayCameraManager>
{
    public HawkAction<GameplayCamera> onCameraAssigned = new HawkAction<GameplayCamera> ();
    public HawkAction<GameplayCamera> onCameraUnassigned = new HawkAction<GameplayCamera>();
    public HawkAction<GameplayCamera> onCameraPreCull = new HawkAction<GameplayCamera>();
    public HawkAction<GameplayCamera> onCameraPrePostCull = new HawkAction<GameplayCamera>();
    public HawkAction<GameplayCamera> onCameraPreRender = new HawkAction<GameplayCamera>();
    public HawkAction<GameplayCamera> onCameraPostRender = new HawkAction<GameplayCamera>();
    public HawkAction onCamerasViewPortsUpdated = new HawkAction();
    /// <summary>
    /// List order decides each camera's viewport slot. Removing a camera shifts the ones after it
    /// into earlier slots.
    /// </summary>
    private List<GameplayCamera> cameras = new List<GameplayCamera>();

    protected override void Awake()
    {
        base.Awake();
    }

    private void OnEnable()
    {
        SaveGameManager.onApplySettings += OnApplySettings;
    }
    private void OnDisable()
    {
        SaveGameManager.onApplySettings -= OnApplySettings;

        onCameraAssigned.Clear();
        onCameraUnassigned.Clear();
        onCameraPreCull.Clear();
        onCameraPreRender.Clear();
        onCameraPostRender.Clear();
        onCameraPrePostCull.Clear();
        onCamerasViewPortsUpdated = null;
    }

    void OnApplySettings()
    {
        UpdateCamerasViewRect();
    }

    public void Assign(GameplayCamera gameplayCamera)
    {
        cameras.Add(gameplayCamera);

        // Listeners hear of the new camera before its render events are hooked and before
        // viewports change.
        onCameraAssigned?.Invoke(gameplayCamera);

        gameplayCamera.onPreCull += CameraPreCull;
        gameplayCamera.onPrePostCull += CameraPrePostCull;
        gameplayCamera.onPreRender += CameraPreRender;
        gameplayCamera.onPostRender += CameraPostRender;

        UpdateCameras();
    }
    public void Unassign(GameplayCamera gameplayCamera)
    {
        cameras.Remove(gameplayCamera);

        // Unassigned listeners run after the camera has left the list, so GetCameras no longer
        // contains it.
        onCameraUnassigned?.Invoke(gameplayCamera);

        gameplayCamera.onPreCull -= CameraPreCull;
        gameplayCamera.onPrePostCull -= CameraPrePostCull;
        gameplayCamera.onPreRender -= CameraPreRender;
        gameplayCamera.onPostRender -= CameraPostRender;

        UpdateCameras();
    }

    void UpdateCameras()
    {
        UpdateCamerasViewRect();
        UpdateFMOD();
        UpdateCameraFarClipPlane();
    }

    void CameraPreCull(GameplayCamera camera)
    {
        onCameraPreCull?.Invoke(camera);
    }
    void CameraPrePostCull(GameplayCamera camera)
    {
        onCameraPrePostCull?.Invoke(camera);
    }
    void CameraPreRender(GameplayCamera camera)
    {
        onCameraPreRender?.Invoke(camera);
    }
    void CameraPostRender(GameplayCamera camera)
    {
        onCameraPostRender?.Invoke(camera);
    }
    void UpdateCameraFarClipPlane()
    {
    }
    void UpdateCamerasViewRect()
    {
        // Horizontal is the fallback when no save manager or options data exists. Any mode other
        // than Horizontal or Vertical leaves the viewports unchanged but still raises
        // onCamerasViewPortsUpdated.
        SplitscreenMode splitscreenMode = SplitscreenMode.Horizontal;
        if (SaveGameManager.Instance)
        {
            var optionsData = SaveGameManager.Instance.GetOptionsData();
            if (optionsData != null)
            {
                splitscreenMode = optionsData.splitScreenMode;
            }
        }

        switch (splitscreenMode)
        {
            case SplitscreenMode.Horizontal:
                {
                    UpdateCamerasViewRect_Horizontal();
                    break;
                }
            case SplitscreenMode.Vertical:
                {
                    UpdateCamerasViewRect_Vertical();
                    break;
                }
        }
        onCamerasViewPortsUpdated?.Invoke();
    }

    /// <summary>
    /// Rects are in normalized viewport units with the origin at bottom-left. Two cameras split
    /// into left and right halves. With three, camera 0 takes the left half and cameras 1 and 2
    /// stack on the right, with camera 1 below.
    /// </summary>
    void UpdateCamerasViewRect_Vertical()
    {
        int numCameras = cameras.Count;
        if (numCameras > 0)
        {
            switch (numCameras)
            {
                case 1:
                    cameras[0]?.SetViewRect(new Rect(0f, 0f, 1f, 1f));
                    break;
                case 2:
                    cameras[0]?.SetViewRect(new Rect(0f, 0f, 0.5f, 1f));
                    cameras[1]?.SetViewRect(new Rect(0.5f, 0f, 0.5f, 1f));
                    break;
                case 3:
                    cameras[0]?.SetViewRect(new Rect(0f, 0f, 0.5f, 1f));
                    cameras[1]?.SetViewRect(new Rect(0.5f, 0f, 0.5f, 0.5f));
                    cameras[2]?.SetViewRect(new Rect(0.5f, 0.5f, 0.5f, 0.5f));
                    break;
                case 4:
                    // Four cameras form a 2x2 grid: 0 top-right, 1 bottom-left, 2 bottom-right and
                    // 3 top-left. Both modes use this same layout.
                    cameras[0]?.SetViewRect(new Rect(0.5f, 0.5f, 0.5f, 0.5f));
                    cameras[1]?.SetViewRect(new Rect(0f, 0f, 0.5f, 0.5f));
                    cameras[2]?.SetViewRect(new Rect(0.5f, 0f, 0.5f, 0.5f));
                    cameras[3]?.SetViewRect(new Rect(0f, 0.5f, 0.5f, 0.5f));
                    break;
                default:
                    // With five or more cameras, each keeps whatever rect it had before.
                    Debug.LogError("There is too many cameras!");
                    break;
            }
        }
    }
    void UpdateCamerasViewRect_Horizontal()
    {
        int numCameras = cameras.Count;
        if (numCameras > 0)
        {
            switch (numCameras)
            {
                case 1:
                    cameras[0]?.SetViewRect(new Rect(0f, 0f, 1f, 1f));
                    break;
                case 2:
                    // Two cameras stack with camera 0 on top. With three, camera 0 spans the top
                    // and cameras 1 and 2 share the bottom, with 1 on the left.
                    cameras[0]?.SetViewRect(new Rect(0f, 0.5f, 1f, 0.5f));
                    cameras[1]?.SetViewRect(new Rect(0f, 0f, 1f, 0.5f));
                    break;
                case 3:
                    cameras[0]?.SetViewRect(new Rect(0f, 0.5f, 1f, 0.5f));
                    cameras[1]?.SetViewRect(new Rect(0f, 0f, 0.5f, 0.5f));
                    cameras[2]?.SetViewRect(new Rect(0.5f, 0f, 0.5f, 0.5f));
                    break;
                case 4:
                    cameras[0]?.SetViewRect(new Rect(0.5f, 0.5f, 0.5f, 0.5f));
                    cameras[1]?.SetViewRect(new Rect(0f, 0f, 0.5f, 0.5f));
                    cameras[2]?.SetViewRect(new Rect(0.5f, 0f, 0.5f, 0.5f));
                    cameras[3]?.SetViewRect(new Rect(0f, 0.5f, 0.5f, 0.5f));
                    break;
                default:
                    Debug.LogError("There is too many cameras!");
                    break;
            }
        }
    }
    void UpdateFMOD()
    {
        FMOD.Studio.System fmodStudioSystem = FMODUnity.RuntimeManager.StudioSystem;
        // FMOD gets one listener per camera, at least 1 even with no cameras and at most 8, and
        // the Studio system is then updated.
        int numCameras = Mathf.Clamp(cameras.Count, 1, 8);
        fmodStudioSystem.setNumListeners(numCameras);
        fmodStudioSystem.update();
    }
    public List<GameplayCamera> GetCameras()
    {
        // Returns the internal list itself. Changing it skips the event hooking and viewport
        // updates that Assign and Unassign perform.
        return cameras;
    }

    public void IterateGameplayCameras(Action<GameplayCamera> expression)
    {
        foreach (var camera in cameras)
        {
            // Destroyed cameras still in the list are skipped through the Unity null check.
            if (camera && expression != null)
            {
                expression(camera);
            }
        }
    }
    public GameplayCamera GetFirstCamera()
    {
        // Null when no camera is assigned.
        GameplayCamera gameplayCamera = null;
        if (cameras.Count > 0)
        {
            gameplayCamera = cameras[0];
        }
        return gameplayCamera;
    }
    public int Count()
    {
        return cameras.Count;
    }
}
