/*
 * Keeps a private list of the minimap cameras handed to it, and raises one callback when a camera
 * is assigned and another when one is unassigned.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.ExistsInScene)]
public class MinimapCameraManager : UnitySingleton<MinimapCameraManager>
{
    private List<MinimapCamera> minimapCameras = new List<MinimapCamera>();

    public System.Action<MinimapCamera> onMinimapCameraAssigned;
    public System.Action<MinimapCamera> onMinimapCameraUnassigned;


    protected override void Awake()
    {
        base.Awake();
    }

    public void Assign(MinimapCamera minimapCamera)
    {
        minimapCameras.Add(minimapCamera);

        onMinimapCameraAssigned?.Invoke(minimapCamera);
    }

    public void Unassign(MinimapCamera minimapCamera)
    {
        // The unassigned callback fires even if the camera was not in the list, since Remove's
        // result is not checked.
        minimapCameras.Remove(minimapCamera);

        onMinimapCameraUnassigned?.Invoke(minimapCamera);
    }
}
