/*
 * Tracks one player's current taxi pickup and drop-off, plus the previous drop-off.
 */
using HawkNetworking;
using UnityEngine;

public class TaxiJobPlayerVehicle
{
    public TaxiJobPickup activePickup;
    public TaxiJobDropoff activeDropoff;
    public PlayerController playerController;
    public TaxiJobDropoff previousDropoff;
}
