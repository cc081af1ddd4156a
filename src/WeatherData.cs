/*
 * Pairs a weather data asset with an inspector weight limited to 0–1.
 */
using UnityEngine;

[System.Serializable]
public class WeatherData
{
    public WeatherDataScriptableObject data;
    [Range(0.0f, 1.0f)] public float pickWeight = 0.5f;
}
