/*
 * Network message carrying a list of option indices, written as a one-byte count followed by one
 * byte per entry and read back in the same order.
 */
using HawkNetworking;
using System.Collections.Generic;

public class RespawnSystemPacket : IHawkMessage
{
    public List<int> options = new List<int>();

    public void Deserialize(HawkNetReader reader)
    {
        byte optionCount = reader.ReadByte();
        options.Clear();
        options.Capacity = optionCount;
        for (int i = 0; i < optionCount; i++)
        {
            options.Add(reader.ReadByte());
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        // Both the count and each value are cast to byte, so each must fit in 0–255; 256 entries
        // would be sent as a count of 0.
        writer.Write((byte)options.Count);
        for (int i = 0; i < options.Count; i++)
        {
            writer.Write((byte)options[i]);
        }
    }
}
