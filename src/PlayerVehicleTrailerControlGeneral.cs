/// <summary>
/// A trailer that adds no hints or behaviour beyond the base trailer control.
/// </summary>
public class PlayerVehicleTrailerControlGeneral : PlayerVehicleTrailerControl
{
    protected override void OnStartControling(PlayerController driverController)
    {
        
    }

    protected override void OnStopControling(PlayerController driverController)
    {
       
    }
}
