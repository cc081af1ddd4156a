using System;

using UnityEngine;

/// <summary>
/// Camera wrapper that exposes Unity's render callbacks as events for custom render passes.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Camera))]
public class WobblyCamera : MonoBehaviour
{
    // We can use these events to set up our own callbacks to be able to process with our custom render passes
    public Action<WobblyCamera> onPreCull;
    public Action<WobblyCamera> onPreRender;
    public Action<WobblyCamera> onPostRender;

    new Camera camera;

    protected virtual void OnPreCull()
    {
        onPreCull?.Invoke(this);
    }

    protected virtual void OnPreRender()
    {
        onPreRender?.Invoke(this);
    }

    protected virtual void OnPostRender()
    {
        onPostRender?.Invoke(this);
    }

    public Camera GetCamera()
    {
        if (!camera)
        {
            // Fetched lazily so subclasses get the camera even when GetCamera runs before Awake;
            // the event mask is cleared once here.
            camera = GetComponent<Camera>();
            camera.eventMask = 0;
        }
        return camera;
    }
}
