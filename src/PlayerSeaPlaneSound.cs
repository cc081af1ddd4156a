/*
 * Adds an "OnWater" parameter (1 on water, 0 off) to the plane engine sound. It listens to the
 * movement's water-change event, and also sets the parameter right after the engine starts,
 * because changes that arrive while no instance exists are dropped.
 */
using FMOD.Studio;
using System;
using UnityEngine;

public class PlayerSeaPlaneSound : PlayerPlaneSound
{
    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        PlayerSeaPlaneMovement seaPlaneMovement = playerVehicleMovement as PlayerSeaPlaneMovement;
        if (seaPlaneMovement)
        {
            seaPlaneMovement.onIsOnWaterChanged += UpdateWaterParameter;
        }
    }

    private void UpdateWaterParameter(bool bOnWater)
    {
        if (e_VehicleEngine.isValid())
        {
            e_VehicleEngine.setParameterByName("OnWater", Convert.ToInt32(bOnWater));
        }
    }

    public override void TurnEngineOn()
    {
        base.TurnEngineOn();

        PlayerSeaPlaneMovement seaPlaneMovement = playerVehicleMovement as PlayerSeaPlaneMovement;
        if (seaPlaneMovement)
        {
            UpdateWaterParameter(seaPlaneMovement.IsOnWater());
        }
    }
}
