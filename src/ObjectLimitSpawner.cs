/*
 * Declares the concrete spawner types for DynamicObject and PlayerVehicle; only the DynamicObject
 * spawner requires a GUIDComponent.
 */
using UnityEngine;
using HawkNetworking;

[RequireComponent(typeof(GUIDComponent))]
public class DynamicObjectLimitSpawner : TypeObjectLimitSpawner<DynamicObject> { }
public class PlayerVehicleLimitSpawner : TypeObjectLimitSpawner<PlayerVehicle> { }
