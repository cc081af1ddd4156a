/// <summary>
/// Supplies a short value used as a vehicle damage override.
/// </summary>
public interface IVehicleDamageOverride
{
    short GetVehicleDamageOverride();
}
