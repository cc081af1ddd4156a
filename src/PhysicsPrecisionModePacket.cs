/*
 * A network message that carries the physics precision mode as a single byte, read back in the
 * order it is written; enum values must fit in 0–255.
 */
using HawkNetworking;

public struct PhysicsPrecisionModePacket : IHawkMessage
{
	public PhysicsPrecisionMode physicsPrecision;

	public void Deserialize(HawkNetReader reader)
	{
		physicsPrecision = (PhysicsPrecisionMode)reader.ReadByte();
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.Write((byte)physicsPrecision);
	}
}
