/// <summary>
/// Network message holding a list of vehicle network ids. It is written as a one-byte count
/// followed by each id as a 32-bit unsigned integer, and read back in the same order.
/// </summary>
public class VehicleTriggerEventNetworkedData : HawkNetworking.IHawkMessage
{
    public System.Collections.Generic.List<uint> enteredVehicles = new System.Collections.Generic.List<uint>();

    public void Deserialize(HawkNetworking.HawkNetReader reader)
    {
        byte count = reader.ReadByte();

        // Grows capacity once before adding; Clear keeps the capacity for reuse.
        if (enteredVehicles.Capacity < count)
        {
            enteredVehicles.Capacity = count;
        }

        enteredVehicles.Clear();
        for (int i = 0; i < count; i++)
        {
            uint networkId = reader.ReadUInt32();
            enteredVehicles.Add(networkId);
        }
    }

    public void Serialize(HawkNetworking.HawkNetWriter writer)
    {
        // The byte cast keeps only the low 8 bits: 300 ids give a count of 44, and only the first
        // 44 ids are written.
        byte count = (byte)enteredVehicles.Count;
        writer.Write(count);

        for (int i = 0; i < count; i++)
        {
            writer.Write(enteredVehicles[i]);
        }
    }
}
