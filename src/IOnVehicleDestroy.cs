/// <summary>
/// Receives the PlayerVehicle when that vehicle is destroyed.
/// </summary>
public interface IOnVehicleDestroy
{
    void OnVehicleDestroyed(PlayerVehicle playerVehicle);
}
