/*
 * Whether a vehicle travels on land, in the air or at sea.
 */
#region PUBLIC_API
public enum VehicleType
{
    Land,
    Air,
    Sea,
}
#endregion
