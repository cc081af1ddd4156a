/*
 * Network message holding a boat's speed and steer input plus its accelerating and on-water flags.
 * Deserialize must read in the same order and formats that Serialize writes, or values land in the
 * wrong fields.
 */
using HawkNetworking;

public struct PlayerBoatUpdate : IHawkMessage
{
    public float currentSpeedInput;

    public float steerInput;

    public bool bAccelerating;

    public bool bOnWater;

    public void Deserialize(HawkNetReader reader)
    {
        currentSpeedInput = reader.ReadCompressedSingleInput();
        steerInput = reader.ReadCompressedSingleInput();
        bAccelerating = reader.ReadBoolean();
        bOnWater = reader.ReadBoolean();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(currentSpeedInput);
        writer.WriteCompressedInput(steerInput);
        writer.Write(bAccelerating);
        writer.Write(bOnWater);
    }
}
