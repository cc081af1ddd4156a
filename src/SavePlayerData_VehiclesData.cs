/*
 * VehicleData links a vehicle GUID to its saved customization. PlayerVehiclesData keeps the list
 * of unlocked vehicles, identified by the GUID from each PlayerVehicle's GUIDComponent.
 * UnlockVehicle adds a record with the exported customization only if none exists.
 * UpdateCustomizeData refreshes an existing record, and LockVehicle removes the first matching
 * one. After a load, PostLoad recreates a missing list and drops records whose ID is empty, which
 * is the same rule IsValid checks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class VehicleData
{
    public Guid VehicleID;
    /// <summary>
    /// This default instance is replaced when UnlockVehicle runs, and it may become null there if
    /// the vehicle has no customize component.
    /// </summary>
    public VehicleCustomizeDataBase CustomizeData = new VehicleCustomizeDataBase();

    public bool IsValid()
    {
        return Guid.Empty != VehicleID;
    }
}

[Serializable]
public class PlayerVehiclesData : ISaveGame
{
    public void Default()
    {
    }

    public void PreSave()
    {
    }

    public List<VehicleData> Vehicles = new List<VehicleData>();

    public void PostLoad()
    {
        if(Vehicles == null)
        {
            Vehicles = new List<VehicleData>();
        }
        RemoveInvalidVehicles();
    }

    private void RemoveInvalidVehicles()
    {
        Vehicles.RemoveAll(x => !x.IsValid());
    }

    public void UnlockVehicle(PlayerVehicle playerVehicle)
    {
        // Unity's bool conversion treats both a null and a destroyed vehicle as false.
        if(!playerVehicle)
        {
            return;
        }

        if(!IsVehicleUnlocked(playerVehicle))
        {
            GUIDComponent guidComponent = playerVehicle.GetGUIDComponent();
            if (guidComponent)
            {
                PlayerVehicleCustomizeBase playerVehicleCustomize = playerVehicle.GetVehicleCustomize();
                // Stores null customization when the vehicle has no customize component.
                VehicleCustomizeDataBase customizeData = playerVehicleCustomize ? playerVehicleCustomize.ExportVehicleCustomizeData() : null;

                Vehicles.Add(new VehicleData()
                {
                    VehicleID = guidComponent.GetGUID(),
                    CustomizeData = customizeData,
                });
            }
        }
    }

    public void LockVehicle(PlayerVehicle playerVehicle)
    {
        if (!playerVehicle)
        {
            return;
        }

        GUIDComponent guidComponent = playerVehicle.GetGUIDComponent();
        if (guidComponent)
        {
            Guid vehicleID = guidComponent.GetGUID();
            // Only the first record with this ID is removed.
            int index = Vehicles.FindIndex(x => x.VehicleID == vehicleID);
            if (index >= 0)
            {
                Vehicles.RemoveAt(index);
            }
        }
    }

    public void UpdateCustomizeData(PlayerVehicle playerVehicle)
    {
        if (!playerVehicle)
        {
            return;
        }

        GUIDComponent guidComponent = playerVehicle.GetGUIDComponent();
        if (guidComponent)
        {
            PlayerVehicleCustomizeBase playerVehicleCustomize = playerVehicle.GetVehicleCustomize();
            if (playerVehicleCustomize)
            {
                 // The GUID is fetched again for each record compared, rather than once before the
                 // search.
                 VehicleData vehicleData = Vehicles.Find(x => x.VehicleID == guidComponent.GetGUID());
                if (vehicleData != null)
                {
                    vehicleData.CustomizeData = playerVehicleCustomize.ExportVehicleCustomizeData();
                }
            }
        }
    }

    public bool IsVehicleUnlocked(PlayerVehicle playerVehicle)
    {
        // Unlike the methods above, this method and GetUnlockedData use playerVehicle without a
        // null check, so it must be non-null.
        GUIDComponent guidComponent = playerVehicle.GetGUIDComponent();
        if (guidComponent)
        {
            Guid vehicleID = guidComponent.GetGUID();
            if (Vehicles.Exists(x => x.VehicleID == vehicleID))
            {
                return true;
            }
        }
        return false;
    }

    public VehicleData GetUnlockedData(PlayerVehicle playerVehicle)
    {
        GUIDComponent guidComponent = playerVehicle.GetGUIDComponent();
        if (guidComponent)
        {
            Guid vehicleID = guidComponent.GetGUID();
            return Vehicles.Find(x => x.VehicleID == vehicleID);
        }
        // Returns null when the vehicle has no GUIDComponent or no matching record.
        return null;
    }

    public bool IsValid()
    {
        foreach(VehicleData vehicleData in Vehicles)
        {
            if(!vehicleData.IsValid())
            {
                return false;
            }
        }
        return true;
    }
}
