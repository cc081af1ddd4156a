/*
 * Sends a list of order indices as a one-byte count followed by one byte per index, and
 * Deserialize clears the list before reading that layout back, so counts and values above 255 do
 * not come back intact.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;

public class BurgerJobInformation : IHawkMessage
{
    public List<uint> orderIndex = new List<uint>();

    public void Deserialize(HawkNetReader reader)
    {
        byte count = reader.ReadByte();

        orderIndex.Clear();
        for (int i = 0; i < count; i++) 
        {
            orderIndex.Add(reader.ReadByte());
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((byte)orderIndex.Count);
        for (int i = 0; i < orderIndex.Count; i++)
        {
            writer.Write((byte)orderIndex[i]);
        }
    }
}
