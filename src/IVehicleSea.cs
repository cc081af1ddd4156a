/// <summary>
/// Marks a vehicle that travels on water.
/// </summary>
public interface IVehicleSea
{
}
