/// <summary>
/// Reports whether road controls are enabled and returns the latest VehicleRoadInput.
/// </summary>
public interface IVehicleRoadInput
{
    bool IsControlsEnabled();
    VehicleRoadInput GetLatestInput();
}
