/*
 * Sends a power-plant job's delivered-prop count over the network as one byte, so values above 255
 * wrap.
 */
using HawkNetworking;
using UnityEngine;

public class PowerPlantJobInformation : IHawkMessage
{
    public int propDeliveredCount;
    public void Deserialize(HawkNetReader reader)
    {
        propDeliveredCount = reader.ReadByte();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((byte)propDeliveredCount);
    }
}
