/*
 * Tracks which WobblySurface a foot stands on by raycasting downward at most once every 0.3
 * seconds, and relays footstep calls to listeners through onFootStep. A terrain hit resolves
 * through the terrain layer under the foot. Any other collider uses a WobblySurfaceMaterial on
 * itself or a parent, and falls back to General when there is none.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class RagdollFoot : MonoBehaviour
{
    private const float SurfaceUpdateInterval = 0.3f;

    public Action<RagdollFoot> onFootStep;

    private WobblySurface currentStandSurface;

    /// <summary>
    /// Starting at 0 means the first probe happens once Time.time reaches 0.3; at 60 fps a probe
    /// runs about every 18 frames.
    /// </summary>
    private float lastSurfaceUpdateTime = 0.0f;

    private void Update()
	{
        UpdateStandingSurface();
    }

    private void UpdateStandingSurface()
    {
        if ((Time.time - lastSurfaceUpdateTime) >= SurfaceUpdateInterval)
        {
            lastSurfaceUpdateTime = Time.time;

            //Find surface
            const float Length = 5.0f;

            // Casts 5 units down through all layers and ignores triggers; on a miss, the last
            // surface found is kept.
            if (Physics.Raycast(transform.position, Vector3.down, out RaycastHit raycastHit, Length, int.MaxValue, QueryTriggerInteraction.Ignore))
            {
                if (raycastHit.collider.TryGetComponent(out Terrain terrain))
                {
                    TerrainLayer terrainLayer = WobblyTerrainSurfaceMaterial.GetTerrainLayer(terrain, transform.position);
                    currentStandSurface = UnitySingleton<TerrainLayerSurfaceManager>.Instance.GetWobblySurface(terrainLayer);
                }
                else
                {
                    WobblySurfaceMaterial wobblySurfaceMaterial = raycastHit.collider.gameObject.GetComponentElseParent<WobblySurfaceMaterial>();
                    if (wobblySurfaceMaterial)
                    {
                        currentStandSurface = wobblySurfaceMaterial.GetWobblySurface();
                    }
                    else
                    {
                        currentStandSurface = WobblySurface.General;
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Public hook that passes this foot to onFootStep subscribers.
    /// </summary>
    public void FootStep()
    {
        onFootStep?.Invoke(this);
    }

    public WobblySurface GetCurrentWobblySurfaceMaterial()
    {
        return currentStandSurface;
    }
}
