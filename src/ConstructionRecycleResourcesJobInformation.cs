/*
 * Carries two lists of networked objects for a recycle-resources job: raw resources and resources.
 * Serialize writes each list as a one-byte count followed by network IDs, raw resources first.
 * Deserialize reads them in the same order and turns each ID into a behaviour through the default
 * network manager.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

public class ConstructionRecycleResourcesJobInformation : IHawkMessage
{
    public List<HawkNetworkBehaviour> rawResources = new List<HawkNetworkBehaviour>();
    public List<HawkNetworkBehaviour> resources = new List<HawkNetworkBehaviour>();

    //================================================================================
    // IHawkMessage Interface
    //================================================================================
    public void Deserialize(HawkNetReader reader)
    {
        byte count = reader.ReadByte();
        rawResources.Clear();
        for (int i = 0; i < count; i++)
        {
            HawkNetworkBehaviour bag = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
            // IDs that find no live behaviour are still read but dropped, which keeps the reader
            // in step for the second list.
            if (bag)
            {
                rawResources.Add(bag);
            }
        }

        // The second count follows straight after the raw-resource IDs, matching the order in
        // which Serialize writes them.
        count = reader.ReadByte();
        resources.Clear();
        for(int i = 0; i < count; i++)
        {
            HawkNetworkBehaviour resource = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
            if(resource)
            {
                resources.Add(resource);
            }
        }
    }
    public void Serialize(HawkNetWriter writer)
    {
        byte count = (byte)rawResources.Count;
        writer.Write(count);
        for (int i = 0; i < count; i++)
        {
            HawkNetworkBehaviour resource = rawResources[i];
            writer.Write(resource.networkObject.GetNetworkID());
        }

        count = (byte)resources.Count;
        writer.Write(count);
        for (int i = 0; i < count; i++)
        {
            HawkNetworkBehaviour resource = resources[i];
            writer.Write(resource.networkObject.GetNetworkID());
        }
    }
}
