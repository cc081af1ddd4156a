/// <summary>
/// Marks a vehicle that travels on land.
/// </summary>
public interface IVehicleLand
{
}
