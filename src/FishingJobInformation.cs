using FMODUnity;
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Network message with caught fish IDs, a fishing-done flag and a sold count. Deserialize reads
/// the fields in the order Serialize writes them. The fish count and the sold count are single
/// bytes, so each must stay at 255 or below.
/// </summary>
public class FishingJobInformation : IHawkMessage
{
    public List<uint> caughtFishes = new List<uint>();
    public bool bFishingDone;
    public int fishSoldCount;

    public void Deserialize(HawkNetReader reader)
    {
        int count = reader.ReadByte();
        caughtFishes.Clear();
        caughtFishes.Capacity = count;

        for(int i = 0; i < count; i++)
        {
            caughtFishes.Add(reader.ReadUInt32());
        }

        bFishingDone = reader.ReadBoolean();
        fishSoldCount = reader.ReadByte();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((byte)caughtFishes.Count);
        for(int i = 0; i < caughtFishes.Count; i++)
        {
            writer.Write(caughtFishes[i]);
        }

        writer.Write(bFishingDone);
        writer.Write((byte)fishSoldCount);
    }
}
