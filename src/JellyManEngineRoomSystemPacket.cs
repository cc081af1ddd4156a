/*
 * A network message that carries engine progress, temperature value, temperature state and target
 * temperature. Each enum is written as a single byte.
 */
using HawkNetworking;

public class JellyManEngineRoomSystemPacket : IHawkMessage
{
	public enum EngineTemp
	{
		Calm,
		Hot,
		Cold
	}

	public enum EngineTargetTemp
	{
		None,
		Hot,
		Cold
	}

	public float engineProgress;

	public float temperatureValue;

	public EngineTemp engineTemp;

	public EngineTargetTemp engineTargetTemp;

	public void Deserialize(HawkNetReader reader)
	{
		engineProgress = reader.ReadCompressedSingleInput();
		temperatureValue = reader.ReadCompressedSingleInput();
		// The read order must match the write order in Serialize, field for field.
		engineTemp = (EngineTemp)reader.ReadByte();
		engineTargetTemp = (EngineTargetTemp)reader.ReadByte();
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.WriteCompressedInput(engineProgress);
		writer.WriteCompressedInput(temperatureValue);
		writer.Write((byte)engineTemp);
		writer.Write((byte)engineTargetTemp);
	}
}
