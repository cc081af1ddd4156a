/*
 * Marks a player vehicle as an air vehicle through IVehicleAir, adding no members.
 */
using UnityEngine;

public class PlayerVehicleAir : PlayerVehicle, IVehicleAir
{
}
