/*
 * Which water crossings play a sound: none, both, entering only, exiting only.
 */
#region PUBLIC_API
public enum VehicleWaterEnterExitSound
{
    None,
    Both,
    Enter,
    Exit,
}
#endregion
