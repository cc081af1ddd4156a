/*
 * Two thunder lighting kinds, Strike at 0 and Sky at 1.
 */
#region PUBLIC_API
public enum ThunderLightingType
{
    Strike,
    Sky,
}
#endregion
