/*
 * Holds one player's race progress: the lap, starting at 1, the next node index, a default pose,
 * and a timestep taken at construction, which stays 0 when no network manager exists.
 */
using HawkNetworking;
using UnityEngine;

public class RaceJobPlayerStat
{
    public int lap = 1;
    public int nextNodeIndex;
    public ulong timestep;
    public Vector3 playerDefaultPosition;
    public Quaternion playerDefaultRotation;

    public RaceJobPlayerStat(Vector3 playerDefaultPosition, Quaternion playerDefaultRotation)
    {
        this.playerDefaultPosition = playerDefaultPosition;
        this.playerDefaultRotation = playerDefaultRotation;

        var networkManager = HawkNetworkManager.DefaultInstance;
        if (networkManager)
        {
            timestep = networkManager.GetTimestep();
        }
    }
}
