/*
 * Network message carrying a byte array written one byte per entry with no length prefix, so the
 * reader must allocate codes at the sender's length before Deserialize fills it.
 */
using System;
using HawkNetworking;
using UnityEngine;
using Random = UnityEngine.Random;

public class PuzzleCoinMachineCodesData : IHawkMessage
{
    public byte[] codes;
    
    public void Deserialize(HawkNetReader reader)
    {
        for (int i = 0; i < codes.Length; i++)
        {
            codes[i] = reader.ReadByte();
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        for (int i = 0; i < codes.Length; i++)
        {
            writer.Write(codes[i]);
        }
    }
}
