using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Serialized as the driver flag, then the driver's network ID when present, then the passenger
/// list; Serialize and Deserialize must keep this order.
/// </summary>
[System.Serializable]
public class VehicleInfo : IHawkMessage
{
    private HawkMessageList<PlayerControllerMessage> controllersInVehicle = new HawkMessageList<PlayerControllerMessage>();
    private PlayerController driverController = null;

    /// <summary>
    /// Returns false for a controller already listed. The first controller added while no driver is
    /// set becomes the driver.
    /// </summary>
    public bool Add(PlayerController playerController)
    {
        //Find if this controller is currently added into the controllersInVehicle
        PlayerControllerMessage playerControllerWrapper = controllersInVehicle.Find(x => x.controller == playerController);

        //If there isn't an match then allow it to be added
        if(playerControllerWrapper == null)
        {
            //Set only driverController if there isn't already a driver controller and its null
            if(!driverController && driverController == null) { driverController = playerController; }

            controllersInVehicle.Add(new PlayerControllerMessage(playerController));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Clears the driver slot before the lookup, so a driver is unset even when not found in the
    /// list. Entries whose controller was destroyed are purged on every call.
    /// </summary>
    public bool Remove(PlayerController playerController)
    {
        //If this is the drivers controller then set the driver controller to null
        if (driverController == playerController) { driverController = null; }

        //Remove all controllers if they are null
        //This is a safety measure to avoid players being disconnected and staying in the vehicle info list
        controllersInVehicle.RemoveAll(x => x.controller == null);
        
        //Find the index of the playerController in the controllerInVehicle message list
        int index = controllersInVehicle.FindIndex(x => x.controller == playerController);

        if(index >= 0)
        {
            controllersInVehicle.RemoveAt(index);
            return true;
        }

        return false;
    }

    public void Clear()
    {
        controllersInVehicle.Clear();
        driverController = null;
    }

    /// <summary>
    /// A driver ID that no longer resolves on this peer leaves driverController as whatever the
    /// lookup returns for a missing object.
    /// </summary>
    public void Deserialize(HawkNetReader reader)
    {
        if (reader.ReadBoolean())
        {
            driverController = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<PlayerController>(reader.ReadUInt32());
        }
        else
        {
            driverController = null;
        }

        controllersInVehicle.Deserialize(reader);
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(driverController != null);

        if (driverController)
        {
            writer.Write(driverController.networkObject.GetNetworkID());
        }

        controllersInVehicle.Serialize(writer);
    }

    public bool IsPlayerInVehicle(PlayerController playerController)
    {
        //Find the controller that's serving this playercontroller
        PlayerControllerMessage wrappedPlayerController = controllersInVehicle.Find(x => x.controller == playerController);

        //If the result isn't null then return true because it's found
        return wrappedPlayerController != null;
    }

    public int GetControllersInVehicleCount() { return controllersInVehicle.Count; }
    public PlayerController GetDriverController() { return driverController; }
    /// <summary>
    /// Returns the live list, so callers that modify it change this vehicle's state directly.
    /// </summary>
    public List<PlayerControllerMessage> GetControllersInVehicle() { return controllersInVehicle; }
}
