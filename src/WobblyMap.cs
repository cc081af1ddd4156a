/*
 * Singleton that instantiates the map camera prefab under the camera start transform, resets its
 * local pose, binds it to the given player and returns it, or returns null.
 */
using UnityEngine;

[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.OnDemand)]
public class WobblyMap : UnitySingleton<WobblyMap>
{
    [SerializeField]
    private MapCamera mapCameraPrefab;

    [SerializeField]
    private Transform cameraStartTransform;

    public MapCamera CreateMapCamera(PlayerController playerController)
    {
        // instantiate map cameras for every player as requested
        if (mapCameraPrefab)
        {
            // Although world position is kept on parenting, the local pose is reset to zero right
            // after.
            var mapCamera = Instantiate(mapCameraPrefab, cameraStartTransform, true);
            if (mapCamera)
            {
                mapCamera.transform.localPosition = Vector3.zero;
                mapCamera.transform.localRotation = Quaternion.identity;
                mapCamera.SetPlayerController(playerController);
                return mapCamera;
            }
        }

        return null;
    }
}
