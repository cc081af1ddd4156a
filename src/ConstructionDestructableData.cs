/*
 * Holds a list of object ids and writes it to, or reads it from, a network message as a one-byte
 * count followed by one unsigned 32-bit value per id.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

public class ConstructionDestructableData : IHawkMessage
{
    public List<uint> spawnedObjectIds = new List<uint>();

    /// <summary>
    /// Clears the list before reading, so the message replaces any ids held before instead of
    /// adding to them.
    /// </summary>
    public void Deserialize(HawkNetReader reader)
    {
        byte count = reader.ReadByte();

        spawnedObjectIds.Clear();

        for (int i = 0; i < count; i++)
        {
            spawnedObjectIds.Add(reader.ReadUInt32());
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        // The count is sent as one byte, which keeps only the low 8 bits. With 300 ids the count
        // written is 44, and only the first 44 ids are sent.
        byte count = (byte)spawnedObjectIds.Count;
        writer.Write(count);

        for (int i = 0; i < count; i++)
        {
            writer.Write(spawnedObjectIds[i]);
        }
    }
}
