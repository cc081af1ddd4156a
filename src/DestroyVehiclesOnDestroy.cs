/// <summary>
/// Applies the trigger tracking and destroy-on-destroy behaviour to PlayerVehicle behaviours.
/// </summary>
public class DestroyVehiclesOnDestroy : DestroyTypeOnDestroy<PlayerVehicle>
{
}
