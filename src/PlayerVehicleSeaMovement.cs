/*
 * Base class for sea vehicle movement; it currently adds nothing to PlayerVehicleMovement.
 */
using UnityEngine;

public class PlayerVehicleSeaMovement : PlayerVehicleMovement
{
}
