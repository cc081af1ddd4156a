/*
 * Carries a taxi job's delivered count and earnings, written and read as two Int32 values in that
 * order.
 */
using HawkNetworking;

public class TaxiJobInformation : IHawkMessage
{
    public int deliveredCount;
    public int earnt;

    public void Deserialize(HawkNetReader reader)
    {
        deliveredCount = reader.ReadInt32();
        earnt = reader.ReadInt32();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(deliveredCount);
        writer.Write(earnt);
    }
}
