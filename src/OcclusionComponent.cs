/*
 * Rates how hidden this object is from the gameplay cameras and reports the result through
 * onOcclusionUpdated. While enabled it is registered with OcclusionManager, which calls
 * CalculateOcclusion in turn. Each pass starts from Full, and every camera with a tunnel component
 * offers a rating built from two linecasts against the Building and World layers and from tunnel
 * membership. A camera's rating replaces the held one when its OcclusionType value is lower or the
 * camera is closer.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class OcclusionComponent : MonoBehaviour {
    public Action<OcclusionType> onOcclusionUpdated;

    [SerializeField] private Transform overrideTransform;
    private OcclusionType occlusionType;

    private int layerMask;
    /// <summary>
    /// Hides the inherited transform; occlusion is measured from the override when set, otherwise
    /// from this object's own transform.
    /// </summary>
    private new Transform transform;

    private TunnelComponent tunnelComponent;

    private Action<GameplayCamera> updateCameraOcclusion;
    private float closestDistance;

    private void Awake() {
        layerMask = LayerMask.GetMask("Building", "World");
        tunnelComponent = GetComponentInChildren<TunnelComponent>();

        if (overrideTransform) {
            transform = overrideTransform;
        }
        else {
            transform = gameObject.transform;
        }

        // Cached once, so each pass reuses one delegate instead of converting the method group
        // again.
        updateCameraOcclusion = UpdateCameraOcclusion;
    }

    private void OnEnable() {
        if (UnitySingleton<OcclusionManager>.Instance) {
            UnitySingleton<OcclusionManager>.Instance.Assign(this);
        }
    }

    private void OnDisable() {
        if (UnitySingleton<OcclusionManager>.InstanceExists) {
            UnitySingleton<OcclusionManager>.Instance.Unassign(this);
        }
    }

    public void CalculateOcclusion() {
        if (updateCameraOcclusion == null) {
            return;
        }

        // With no cameras, or none with a tunnel component, the result stays Full.
        occlusionType = OcclusionType.Full;

        closestDistance = float.MaxValue;
        UnitySingleton<GameplayCameraManager>.Instance.IterateGameplayCameras(updateCameraOcclusion);

        onOcclusionUpdated?.Invoke(occlusionType);
    }

    private void UpdateCameraOcclusion(GameplayCamera gameplayCamera) {
        GameplayCameraTunnel gameplayCameraTunnel = gameplayCamera.GetGameplayCameraTunnel();
        if (gameplayCameraTunnel == null) {
            return;
        }

        bool bCameraTunnel = gameplayCameraTunnel.IsInTunnel();

        OcclusionType tempOcclusionType;

        bool bIsTunnelMatch = true;
        bool bIsTunnel = false;
        if (tunnelComponent) {
            bIsTunnel = tunnelComponent.IsInTunnel();
            // A tunnel object matches when both report the same tunnel ID or the camera is outside
            // any tunnel.
            bIsTunnelMatch = tunnelComponent.GetTunnelID() == gameplayCameraTunnel.GetCurrentTunnelID() || !bCameraTunnel;
        }

        Vector3 occlusionPosition = transform.position;
        Vector3 cameraPosition = gameplayCamera.transform.position;

        var directionToCamera = cameraPosition - occlusionPosition;
        float distance = directionToCamera.sqrMagnitude;

        bool bOcclusion = false;

        // Casting from both ends catches a collider that one cast starts inside or meets from
        // behind; the second cast runs only if the first missed.
        bOcclusion |= !bOcclusion && Physics.Linecast(cameraPosition, occlusionPosition, layerMask, QueryTriggerInteraction.Ignore);
        bOcclusion |= !bOcclusion && Physics.Linecast(occlusionPosition, cameraPosition, layerMask, QueryTriggerInteraction.Ignore);

        if (!bIsTunnelMatch && bIsTunnel) {
            tempOcclusionType = OcclusionType.Full;
        }
        else if (bOcclusion) {
            if (bIsTunnel ^ bCameraTunnel) { //one is in tunnel other not
                tempOcclusionType = OcclusionType.Full;
            }
            else {
                tempOcclusionType = OcclusionType.Half;
            }
        }
        else {
            tempOcclusionType = OcclusionType.None;
        }

        // Squared distances are compared. Example: held Half at 100 and this camera Full at 25;
        // 100 > 25, so Full at 25 replaces it.
        if (occlusionType > tempOcclusionType || closestDistance > distance) {
            occlusionType = tempOcclusionType;
            closestDistance = distance;
        }
    }

    public OcclusionType GetOcclusionType() {
        return occlusionType;
    }
}
