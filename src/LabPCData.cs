/*
 * A network message holding a list of entered codes, written as a one-byte count followed by one
 * byte per code.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

public class LabPCData : IHawkMessage
{
    public List<int> enteredCodes = new List<int>();

    public void Deserialize(HawkNetReader reader)
    {
        enteredCodes.Clear();
        byte count = reader.ReadByte();
        for (int i = 0; i < count; i++)
        {
            enteredCodes.Add(reader.ReadByte());
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        // The count and the codes are cast to byte, so only values 0–255 survive; for example, 300
        // entries would be written as a count of 44.
        writer.Write((byte)enteredCodes.Count);
        for (int i = 0; i < enteredCodes.Count; i++)
        {
            writer.Write((byte)enteredCodes[i]);
        }
    }
}
