/*
 * Resolves which WobblySurface a collision hit. Terrain colliders use the dominant terrain layer
 * at the first contact point, mapped through TerrainLayerSurfaceManager. Other colliders use a
 * WobblySurfaceMaterial found on the collider or a parent.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class WobblySurfaceMaterial : MonoBehaviour
{
    #region Variables
    [SerializeField]
    private WobblySurface surface;
    #endregion

    #region Public Functions
    public WobblySurface GetWobblySurface()
    {
        return surface;
    }

    public static bool HandleCollisionEvent(Collision collision, out WobblySurface surface)
    {
        // Defaults to General, so the method returns false only when a lookup explicitly yields
        // None.
        surface = WobblySurface.General;

        if (collision.collider.TryGetComponent(out Terrain terrain) && collision.contactCount > 0)
        {
            var contact = collision.GetContact(0);
            
            var layer = WobblyTerrainSurfaceMaterial.GetTerrainLayer(terrain, contact.point);
            surface = UnitySingleton<TerrainLayerSurfaceManager>.Instance.GetWobblySurface(layer);
        }
        else
        {
            var surfaceMaterial = collision.collider.GetComponentElseParent<WobblySurfaceMaterial>();
            
            if (surfaceMaterial != null)
            {
                surface = surfaceMaterial.GetWobblySurface();
            }
        }
        
        return surface != WobblySurface.None;
    }
    #endregion
}
