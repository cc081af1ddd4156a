/*
 * A list of vehicle prefabs of one category (air, land or sea). Lookup is by GUID or at random. In
 * the editor, OnValidate prunes the array down to prefabs whose component type matches the
 * selected category.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "Vehicles", menuName = "ScriptableObjects/Data/Vehicles", order = 1)]
public class VehiclesScriptableObject : ScriptableObject
{
    // Public
    public PlayerVehicle[] GetVehiclePrefabs() { return vehiclePrefabs; }

    /// <summary>
    /// A linear scan that returns the first prefab whose GUID component matches. Prefabs without
    /// that component are passed over.
    /// </summary>
    public PlayerVehicle Find(Guid guid)
    {
        if (vehiclePrefabs != null)
        {
            foreach (PlayerVehicle vehiclePrefab in vehiclePrefabs)
            {
                GUIDComponent guidComponent = vehiclePrefab.GetGUIDComponent();
                if (guidComponent && guidComponent.GetGUID() == guid)
                {
                    return vehiclePrefab;
                }
            }
        }

        return null;
    }

    public PlayerVehicle GetRandom()
    {
        if (vehiclePrefabs != null && vehiclePrefabs.Length > 0)
        {
            // A uniform pick, since the int Range upper bound is exclusive.
            return vehiclePrefabs[UnityEngine.Random.Range(0, vehiclePrefabs.Length)];
        }

        return null;
    }

    // Private
    [SerializeField] private VehicleType vehicleType;
    [SerializeField] private PlayerVehicle[] vehiclePrefabs;

    /// <summary>
    /// Runs when the asset changes in the editor and rewrites the serialized array, so entries of
    /// the wrong type are dropped permanently rather than just hidden.
    /// </summary>
    private void OnValidate()
    {
        // Validate
        if (vehiclePrefabs == null)
        {
            return;
        }

        // Find the right type
        Type type = null;
        switch (vehicleType)
        {
            case VehicleType.Air:
                type = typeof(PlayerVehicleAir);
                break;
            case VehicleType.Land:
                type = typeof(PlayerVehicleLand);
                break;
            case VehicleType.Sea:
                type = typeof(PlayerVehicleSea);
                break;
            default:
                Debug.LogError(vehicleType.ToString() + " is not supported");
                break;
        }

        // Go through the array completely
        List<PlayerVehicle> correctVehicles = new List<PlayerVehicle>();
        foreach (PlayerVehicle vehicle in vehiclePrefabs)
        {
            if (vehicle && vehicle)
            {
                // Keeps the exact vehicle type or any subclass of it.
                if (vehicle.GetType() == type || vehicle.GetType().IsSubclassOf(type))
                {
                    correctVehicles.Add(vehicle);
                }
            }
        }

        // Apply the list
        vehiclePrefabs = correctVehicles.ToArray();
    }
}
