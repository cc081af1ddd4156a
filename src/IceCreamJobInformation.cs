/*
 * Two network messages for the ice cream job. The first carries the number of deliveries as a
 * single byte. The second carries the displayed order slots as a byte-prefixed list of 16-bit type
 * indexes, with -1 for an empty slot, plus the slot changed last.
 */
using System.Runtime.CompilerServices;
using HawkNetworking;
using UnityEngine;

public class IceCreamJobInformation : IHawkMessage
{
	public byte deliveried;

	public void Deserialize(HawkNetReader reader)
	{
		deliveried = reader.ReadByte();
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.Write(deliveried);
	}
}
public class IceCreamJobOrderDisplay : IHawkMessage
{
	public short[] orders;

	public short orderUpdateid;

	public void Deserialize(HawkNetReader reader)
	{
		byte orderCount = reader.ReadByte();
		// The existing array is kept when it is large enough, so entries beyond the received count
		// keep their previous values.
		if (orders == null || orders.Length < orderCount)
		{
			orders = new short[orderCount];
		}
		for (int i = 0; i < orderCount; i++)
		{
			orders[i] = reader.ReadInt16();
		}
		orderUpdateid = reader.ReadInt16();
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.Write((byte)orders.Length);
		for (int i = 0; i < orders.Length; i++)
		{
			writer.Write(orders[i]);
		}
		writer.Write(orderUpdateid);
	}
}
