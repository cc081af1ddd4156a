/*
 * Recolours terrain detail prototypes whose texture matches an enabled override entry. One
 * overload edits the prototypes of a GPU instancer detail manager in place. The other edits a
 * Unity terrain's detail prototypes and writes the array back to the terrain data.
 */
using System;
using UnityEngine;

/// <summary>
/// One colour override, matched to detail prototypes by texture reference.
/// </summary>
[Serializable]
public class TerrainDetailOverride
{
    // Public
    public Texture2D associatedTexture;

    public bool bEnabled = true;
    public Color detailHealthyColor = Color.white;
    public Color detailDryColor = Color.white;
}

[CreateAssetMenu(fileName = "TerrainDetailOverrides", menuName = "ScriptableObjects/Data/TerrainDetailOverrides", order = 1)]
public class WobblyTerrainDetailOverridesData : ScriptableObject
{
    // Public
    public void ApplyDetailOverrides(GPUInstancer.GPUInstancerDetailManager detailManager)
    {
        if (overrides != null)
        {
            foreach (GPUInstancer.GPUInstancerDetailPrototype prototype in detailManager.prototypeList)
            {
                if (prototype != null)
                {
                    // Null and disabled entries are skipped, and the first matching entry wins.
                    TerrainDetailOverride result = Array.Find(overrides, x => x != null && x.associatedTexture == prototype.prototypeTexture && x.bEnabled);
                    if (result != null)
                    {
                        prototype.detailHealthyColor = result.detailHealthyColor;
                        prototype.detailDryColor = result.detailDryColor;
                        // The wind tint reuses the healthy colour.
                        prototype.windWaveTintColor = result.detailHealthyColor;
                    }
                }
            }
        }
    }

    public void ApplyDetailOverrides(Terrain terrain)
    {
        if (overrides != null)
        {
            DetailPrototype[] prototypes = terrain.terrainData.detailPrototypes;
            foreach (DetailPrototype prototype in prototypes)
            {
                // Unlike the GPU path, every enabled match is applied in array order, so the last
                // matching entry wins.
                foreach (TerrainDetailOverride overrideData in overrides)
                {
                    if (overrideData.bEnabled && overrideData.associatedTexture == prototype.prototypeTexture)
                    {
                        prototype.dryColor = overrideData.detailDryColor;
                        prototype.healthyColor = overrideData.detailHealthyColor;
                    }
                }
            }

            // Set the terrain
            terrain.terrainData.detailPrototypes = prototypes;
            // Set whenever overrides exist, even if no prototype matched.
            terrain.terrainData.wavingGrassTint = Color.white * 0.7f;
        }
    }

    // Private
    [SerializeField] private TerrainDetailOverride[] overrides;
}
