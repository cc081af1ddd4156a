/*
 * Carries the network IDs of a woodcutter job's trees as a message: a one-byte count, then each
 * ID.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;

public class WoodCutterJobInformation : IHawkMessage
{
    public List<uint> treeNetworkids = new List<uint>();

    public void Deserialize(HawkNetReader reader)
    {
        byte numberofIDs = reader.ReadByte();
        treeNetworkids.Clear();
        for (int i = 0; i < numberofIDs; i++)
        {
            treeNetworkids.Add(reader.ReadUInt32());
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        // The count is sent as one byte, so the list is expected to hold at most 255 IDs.
        writer.Write((byte)treeNetworkids.Count);
        for (int i = 0; i < treeNetworkids.Count; i++)
        {
            writer.Write(treeNetworkids[i]);
        }
    }
}
