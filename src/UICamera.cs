/*
 * Sets up the camera that renders the 3D UI and registers it with UICameraManager while the
 * component is enabled. Awake caches the camera, clears its event mask and turns off depth texture
 * rendering. OnEnable and OnDisable assign or unassign it and subscribe to settings changes.
 * Listeners on onPreCull run just before each cull, and callers change the culling mask and view
 * rect through the methods below.
 */
using System;
using UnityEngine;

using Modding;

/// <summary>
/// UICamera:
/// Camera that renders the 3D UI
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Camera))]
public class UICamera : MonoBehaviour
{
    // Action is invoked before the camera render
    public Action<UICamera> onPreCull;

    new Camera camera;
    PlayerController playerController;

    void Awake()
    {
        camera = GetComponent<Camera>();
        // Remove all camera events
        camera.eventMask = 0;
        camera.depthTextureMode = DepthTextureMode.None;
    }

    void OnEnable()
    {
        if (UICameraManager.Instance)
        {
            UICameraManager.Instance.Assign(this);
        }
        SaveGameManager.onApplySettings += OnApplySettings;
    }

    void OnDisable()
    {
        if (UICameraManager.InstanceExists)
        {
            UICameraManager.Instance.Unassign(this);
        }
        SaveGameManager.onApplySettings -= OnApplySettings;
    }

    void OnPreCull()
    {
        onPreCull?.Invoke(this);
    }

    /// <summary>
    /// Takes a GameplayCamera and a mask so it fits a culling-mask callback; it does nothing until
    /// Awake has cached the camera.
    /// </summary>
    void OnCullingMaskChanged(GameplayCamera gameplayCamera, int cullingMask)
    {
        if (camera)
        {
            camera.cullingMask = cullingMask;
        }
    }

    void OnApplySettings()
    {
    }

    public void SetViewRect(Rect rect)
    {
        if (camera)
        {
            camera.rect = rect;
        }
    }

    public Camera GetCamera()
    {
        return camera;
    }
}
