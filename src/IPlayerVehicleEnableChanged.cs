/// <summary>
/// Receives the new enabled state of a player vehicle.
/// </summary>
public interface IPlayerVehicleEnableChanged
{
    void OnVehicleEnabledChanged(bool bVehicleEnabled);
}
