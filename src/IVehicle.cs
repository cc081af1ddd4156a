/// <summary>
/// Marks any vehicle, so triggers and collisions can tell a vehicle from other objects.
/// </summary>
public interface IVehicle
{
}
