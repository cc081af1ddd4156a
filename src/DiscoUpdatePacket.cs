/*
 * Network message that carries one success value, written and read with the compressed input
 * encoding.
 */
using HawkNetworking;

public struct DiscoUpdatePacket : IHawkMessage
{
	public float successValue;

	public void Deserialize(HawkNetReader reader)
	{
		successValue = reader.ReadCompressedSingleInput();
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.WriteCompressedInput(successValue);
	}
}
