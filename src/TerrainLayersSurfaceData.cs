/*
 * Maps terrain layers to surface kinds through a serialized lookup array.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "TerrainLayersSurfaceData", menuName = "ScriptableObjects/Data/TerrainLayersSurfaceData", order = 1)]
public class TerrainLayersSurfaceData : ScriptableObject
{
    // Public
    public bool GetWobblySurface(TerrainLayer terrainLayer, out WobblySurface surface)
    {
        // The out value is set to General before any check, so callers get a usable surface even
        // when false is returned.
        surface = WobblySurface.General;

        // Validate
        if (terrainLayer == null || terrainLayerSurfaces == null)
        {
            return false;
        }

        // Find
        TerrainLayerSurface result = Array.Find(terrainLayerSurfaces, x => x != null && x.terrainLayer == terrainLayer);
        if (result != null)
        {
            surface = result.wobblySurface;
            return true;
        }

        return false;
    }

    // Private
    [SerializeField] private TerrainLayerSurface[] terrainLayerSurfaces;
}
