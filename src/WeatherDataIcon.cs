/*
 * Serializable pairing of a rain type with its weather icon sprite.
 */
using UnityEngine;

[System.Serializable]
public class WeatherDataIcon
{
    public WeatherRainingType rainType;
    public Sprite weatherIcon;
}
