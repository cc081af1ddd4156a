using UnityEngine;

/// <summary>
/// Abstract common base for air-vehicle movement, adding nothing of its own.
/// </summary>
public abstract class PlayerVehicleAirMovement : PlayerVehicleMovement
{

}
