/*
 * Finds the terrain layer with the highest splat-map weight at a world position, by reading a
 * single alphamap cell and picking its strongest layer.
 */
using System;
using UnityEngine;

public static class WobblyTerrainSurfaceMaterial
{
    #region Private Functions
    private static float[] GetTextureMix(Terrain terrain, Vector3 worldPos)
    {
        if (!terrain)
        {
            return null;
        }
        
        Vector3 terrainPos = terrain.transform.position;
        TerrainData terrainData = terrain.terrainData;

        // calculate which splat map cell the worldPos falls within (ignoring y)
        int mapX = (int)(((worldPos.x - terrainPos.x) / terrainData.size.x) * terrainData.alphamapWidth);
        int mapZ = (int)(((worldPos.z - terrainPos.z) / terrainData.size.z) * terrainData.alphamapHeight);

        // Example: a terrain at x 0 with size 100 and alphamapWidth 512 maps world x 25 to cell
        // 128. Positions outside the terrain are clamped to the edge cell.
        mapX = Mathf.Clamp(mapX, 0, terrainData.alphamapWidth - 1);
        mapZ = Mathf.Clamp(mapZ, 0, terrainData.alphamapHeight - 1);
        
        float[,,] splatmapData = terrainData.GetAlphamaps(mapX, mapZ, 1, 1);

        // extract the 3D array data to a 1D array:
        float[] cellMix = new float[splatmapData.GetUpperBound(2) + 1];

        // GetUpperBound(2) + 1 is the layer count, giving one weight per terrain layer.
        for (int n = 0; n < cellMix.Length; ++n)
        {
            cellMix[n] = splatmapData[0, 0, n];
        }

        return cellMix;
    }
    #endregion

    #region Public Functions
    public static TerrainLayer GetTerrainLayer(Terrain terrain, Vector3 worldPosition)
    {
        try
        {
            float[] textureMix = GetTextureMix(terrain, worldPosition);

            if (textureMix == null)
            {
                return null;
            }
            
            float highest = 0;

            int finalTextureIndex = 0;

            // A strict greater-than keeps the first of tied weights. If all weights are 0, index 0
            // is chosen.
            for (int index = 0; index < textureMix.Length; ++index)
            {
                if (textureMix[index] > highest)
                {
                    finalTextureIndex = index;
                    highest = textureMix[index];
                }
            }

            // An index past the terrain's layer array yields null.
            if (terrain.terrainData.terrainLayers.Length > finalTextureIndex)
            {
                return terrain.terrainData.terrainLayers[finalTextureIndex];
            }
        }
        catch (Exception exception)
        {
            // Any exception is logged and null is returned, so callers must handle null.
            Debug.LogError(exception.ToString());
        }

        return null;
    }
    #endregion
}
