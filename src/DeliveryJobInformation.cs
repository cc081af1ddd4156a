/*
 * Network message listing delivery items: Serialize writes a one-byte count followed by each
 * item's network ID, and Deserialize reads them back in that order, resolving each ID through the
 * default network manager.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;

[Serializable]
class DeliveryJobInformation : IHawkMessage
{
    public List<HawkNetworkBehaviour> deliveryItems = new List<HawkNetworkBehaviour>();

    public void Deserialize(HawkNetReader reader)
    {
        int numItems = reader.ReadByte();
        // The list is cleared before reading, so each message replaces the earlier contents
        // instead of adding to them.
        deliveryItems.Clear();
        deliveryItems.Capacity = numItems;

        HawkNetworkManager networkManager = HawkNetworkManager.DefaultInstance;
        for (int i = 0; i < numItems; i++)
        {
            uint uiNetworkBehaviourId = reader.ReadUInt32();
            deliveryItems.Add(networkManager.FindNetworkBehaviour(uiNetworkBehaviourId));
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((byte)deliveryItems.Count);
        for (int i = 0; i < deliveryItems.Count; i++)
        {
            writer.Write(deliveryItems[i].networkObject.GetNetworkID());
        }
    }
}
