/*
 * Abstract base for land vehicle movement that adds nothing to PlayerVehicleMovement.
 */
using UnityEngine;

public abstract class PlayerVehicleLandMovement : PlayerVehicleMovement
{
}
