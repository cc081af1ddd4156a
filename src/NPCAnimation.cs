using System;

/// <summary>
/// The pose an NPC plays: walking, waving, holding a steering wheel or an object (drive), and
/// sitting or saddled on a seat. With every flag off the NPC stands idle.
/// </summary>
[Serializable]
public struct NPCAnimation
{
    public bool bWalking;
    public bool bWave;
    public bool bDrive;
    public bool bSitdown;
    public bool bSaddle;

    /// <summary>
    /// Takes the seat's pose and drive mode. A standing seat leaves both seat flags off.
    /// </summary>
    public void Set(PlayerSeat seat)
    {
        SeatPose seatPose = seat.GetSeatPose();
        bSitdown = seatPose == SeatPose.Sit;
        bSaddle = seatPose == SeatPose.Saddle;
        bDrive = seat.IsDriveMode();
    }
}
