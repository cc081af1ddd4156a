/*
 * Water settings: the post-processing profile, splash particle prefabs, and an optional override
 * colour for characters.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "WaterDataScriptableObject", menuName = "ScriptableObjects/Data/WaterDataScriptableObject", order = 1)]
public class WaterDataScriptableObject : ScriptableObject
{
    // Public
    public PostProcessingProfileData GetPostProcessingData() { return postProcessingData; }
    public BaseParticle[] GetSplashParticlePrefabs() { return splashParticlePrefabs; }

    /// <summary>
    /// The override colour is stored even when this flag is off, and this flag decides whether it
    /// applies.
    /// </summary>
    public bool IsOverrideCharacterColor() { return bOverrideCharacterColor; }
    public Color GetOverrideCharacterColor() { return overrideCharacterColor; }

    // Private
    [SerializeField] private PostProcessingProfileData postProcessingData;
    [SerializeField] private BaseParticle[] splashParticlePrefabs;
    [SerializeField] private bool bOverrideCharacterColor;
    [SerializeField] private Color overrideCharacterColor;
}
