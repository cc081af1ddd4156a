/*
 * Holds a serialized array of seats: players go into the first unoccupied seat and are freed from
 * whichever seat holds their controller, with index zero treated as the driver's seat.
 */
using UnityEngine;

[System.Serializable]
public class VehicleSeatAllocation
{
    [SerializeField]
    private PlayerSeat[] playerSeats;
    
    public bool OccupySeat(PlayerController playerController, out PlayerSeat vehicleSeat)
    {
        vehicleSeat = null;
        if(playerSeats == null) { return false; }

        // Array.Find returns the lowest-index free seat, so the driver's seat at index zero fills
        // first; a full vehicle yields null and false.
        vehicleSeat = System.Array.Find(playerSeats, x => !x.IsVehicleSeatOccupied());
        if(vehicleSeat != null) { vehicleSeat.OccupySeat(playerController); }

        return vehicleSeat != null;
    }

    public bool UnoccupySeat(PlayerController playerController, out PlayerSeat vehicleSeat)
    {
        vehicleSeat = System.Array.Find(playerSeats, x => x.GetPlayerController() == playerController);
        if (vehicleSeat != null)
        {
            vehicleSeat.UnoccupySeat();
        }

        return vehicleSeat != null;
    }

    public int GetSeatCount() { return playerSeats.Length; }
    public PlayerSeat GetDriversSeat() { return playerSeats[0]; }
    public PlayerSeat GetSeat(int index) { return playerSeats[index]; }
    public PlayerSeat[] GetSeats() { return playerSeats; }
    public int GetSeatIndex(PlayerSeat playerSeat) { return System.Array.FindIndex(playerSeats, x => x == playerSeat); }
}
