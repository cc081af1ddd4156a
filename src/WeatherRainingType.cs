/*
 * What falls from the sky: nothing, rain or snow, valued 0 to 2.
 */
#region PUBLIC_API
public enum WeatherRainingType
{
    None,
    Rain,
    Snow,
}
#endregion
