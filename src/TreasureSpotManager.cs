/*
 * Keeps a global singleton list of registered treasure spots, so callers can find the nearest spot
 * that has not been dug.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.Global, true, "", false, true)]
public class TreasureSpotManager : UnitySingleton<TreasureSpotManager>
{
    List<TreasureSpot> treasureSpots = new List<TreasureSpot>();

    public void Assign(TreasureSpot treasureSpot)
    {
        // There is no duplicate check here; Unassign removes only one occurrence.
        treasureSpots.Add(treasureSpot);
    }

    public void Unassign(TreasureSpot treasureSpot) 
    {
        treasureSpots.Remove(treasureSpot);
    }

    public TreasureSpot GetNearestTreasureSpot(Vector3 point, out float distance)
    {
        distance = float.MaxValue;
        TreasureSpot targetTreasureSpot = null;
        for(int i = 0; i < treasureSpots.Count; i++)
        {
            // Dug spots are skipped. When none are left, the result is null and the distance stays
            // at float.MaxValue; on a tie, the earlier spot in the list wins.
            if(!treasureSpots[i].HasBeenDug())
            {
                float spotDistance = (point - treasureSpots[i].transform.position).magnitude;
                if(spotDistance < distance)
                {
                    distance = spotDistance;
                    targetTreasureSpot = treasureSpots[i];
                }
            }
        }
        return targetTreasureSpot;
    }
}
