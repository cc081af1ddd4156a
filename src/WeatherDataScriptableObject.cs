/*
 * Plain weather preset with fog, rain, storm and thunder settings, icons, and an optional fog
 * blend colour.
 */
using UnityEngine;
using UnityEngine.Rendering;

[CreateAssetMenu(fileName = "WeatherData", menuName = "ScriptableObjects/Data/WeatherData", order = 1)]
public class WeatherDataScriptableObject : ScriptableObject
{
    public string title = "Unknown";
    public WeatherDataIcon[] weatherIcons;
    public float fogEndDistance;
    public WeatherIntensity rainState;
    /// <summary>
    /// Defaults to one; the code that consumes this value is not part of this asset.
    /// </summary>
    public float transitionTime = 1.0f;
    public bool bIsStorm = false;
    public ThunderData thunderData;

    public bool bUseBlendFogColor = false;
    public Color blendFogColor = Color.white;
}
