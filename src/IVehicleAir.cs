/// <summary>
/// Marks a vehicle that travels in the air.
/// </summary>
public interface IVehicleAir
{
}
