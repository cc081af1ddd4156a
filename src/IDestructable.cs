/// <summary>
/// Marks objects that break apart when a vehicle hits them, so the vehicle plays no generic crash particle.
/// </summary>
public interface IDestructable
{
}
