/*
 * Antialiasing settings: None at 0, or one of four techniques.
 */
#region PUBLIC_API
public enum WobblyAntialiasing
{
    None,
    FastApproximateAntialiasing,
    SubpixelMorphologicalAntialiasing,
    TemporalAntialiasing,
    CinematicTemporalAntialiasing,
}
#endregion
