/*
 * Weather strength levels: None at 0, then Light, then Heavy.
 */
#region PUBLIC_API
public enum WeatherIntensity
{
    None,
    Light,
    Heavy,
}
#endregion
