/*
 * Carries the resource bags of a building job between server and clients. Serialize writes a
 * one-byte count followed by each bag's network ID, and Deserialize reads them back, turning each
 * ID into a behaviour through the default network manager.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

public class ConstructionBuildingJobInformation : IHawkMessage
{
    public List<HawkNetworkBehaviour> resourceBags = new List<HawkNetworkBehaviour>();

    //================================================================================
    // IHawkMessage Interface
    //================================================================================
    public void Deserialize(HawkNetReader reader)
    {
        byte count = reader.ReadByte();
        resourceBags.Clear();
        for (int i = 0; i < count; i++)
        {
            // Each ID is always read, but IDs that find no live behaviour are dropped, so the list
            // can end up shorter than the count received.
            HawkNetworkBehaviour bag = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
            if (bag)
            {
                resourceBags.Add(bag);
            }
        }
    }
    public void Serialize(HawkNetWriter writer)
    {
        byte count = (byte)resourceBags.Count;
        writer.Write(count);
        for (int i = 0; i < count; i++)
        {
            HawkNetworkBehaviour bag = resourceBags[i];
            writer.Write(bag.networkObject.GetNetworkID());
        }
    }
}
