/// <summary>
/// Sea vehicle type marked with IVehicleSea, adding no behaviour.
/// </summary>
public class PlayerVehicleSea : PlayerVehicle, IVehicleSea
{
}
