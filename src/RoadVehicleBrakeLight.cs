/// <summary>
/// Three brake light levels, Off, Dim and Full, valued 0 to 2.
/// </summary>
public enum RoadVehicleBrakeLight
{
    Off,
    Dim,
    Full,
}
