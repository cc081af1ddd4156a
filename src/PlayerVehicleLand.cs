/*
 * Abstract marker for land vehicles; it joins PlayerVehicle with IVehicleLand and IVehicle and
 * adds no members.
 */
using UnityEngine;

public abstract class PlayerVehicleLand : PlayerVehicle, IVehicleLand, IVehicle
{
}
