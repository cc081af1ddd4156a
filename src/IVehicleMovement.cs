/// <summary>
/// Asks a vehicle movement to reapply its previous velocity.
/// </summary>
public interface IVehicleMovement
{
    void ApplyPreviousVelocity();
}
