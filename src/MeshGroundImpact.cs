/*
 * Network messages for ground deformation. Each impact is an intensity plus a pixel coordinate,
 * and a packet carries a count-prefixed list of them. The wire format uses fixed widths, so values
 * are cast down to fit.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Five bytes on the wire: impact as one byte (0–255) and each coordinate as an unsigned 16-bit
/// value (0–65535); larger or negative values wrap when cast.
/// </summary>
public struct MeshGroundImpact : IHawkMessage
{
    public int impact;

    public int pixelX;

    public int pixelY;

    public void Deserialize(HawkNetReader reader)
    {
        impact = reader.ReadByte();
        pixelX = reader.ReadUInt16();
        pixelY = reader.ReadUInt16();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((byte)impact);
        writer.Write((ushort)pixelX);
        writer.Write((ushort)pixelY);
    }
}

public class MeshGroundUpdatePacket : IHawkMessage
{
    public List<MeshGroundImpact> impactPixels = new List<MeshGroundImpact>();

    public void Deserialize(HawkNetReader reader)
    {
        byte count = reader.ReadByte();
        impactPixels.Clear();
        // Capacity is set to the count before filling so the list grows at most once.
        impactPixels.Capacity = count;
        for (int i = 0; i < count; i++)
        {
            impactPixels.Add(reader.ReadHawkMessage<MeshGroundImpact>());
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        // The count is a single byte, so at most 254 impacts are sent; with 300 queued, an error
        // is logged and only the first 254 go out.
        if (impactPixels.Count >= 255)
        {
            Debug.LogError("This ground update packet is too big");
        }

        int sentCount = ((impactPixels.Count >= 255) ? 254 : impactPixels.Count);
        writer.Write((byte)sentCount);
        for (int i = 0; i < sentCount; i++)
        {
            writer.Write(impactPixels[i]);
        }
    }
}
