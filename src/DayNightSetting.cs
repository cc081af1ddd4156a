/*
 * Serializable inspector data grouping a light curve, HDR ambient and skybox tints, and a fog
 * colour.
 */
using System;
using UnityEngine;

[Serializable]
public class DayNightSetting {
    public AnimationCurve lightCurve;
    [ColorUsage(true, true)] public Color ambientLight;
    [ColorUsage(true, true)] public Color skyboxTint;
    public Color fogColour;
}
