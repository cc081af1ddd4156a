using HawkNetworking;
using System.Collections.Generic;

/// <summary>
/// The formulas waiting on the whiteboards, oldest first. The count goes over the network as a byte.
/// </summary>
public class ScienceWhiteboardQueue : IHawkMessage
{
    public List<SciencePackage> data = new List<SciencePackage>();

    public void Deserialize(HawkNetReader reader)
    {
        data.Clear();
        int count = reader.ReadByte();
        for (int i = 0; i < count; i++)
        {
            SciencePackage package = new SciencePackage();
            package.Deserialize(reader);
            data.Add(package);
        }
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((byte)data.Count);
        for (int i = 0; i < data.Count; i++)
        {
            data[i].Serialize(writer);
        }
    }
}
