/*
 * Network message for a mixer's rotation, progress and cement speed. Rotation uses angle
 * compression and the other two use input compression, and Deserialize must read the fields in the
 * order Serialize writes them.
 */
using HawkNetworking;

public struct ConstructionRecycleMachineMixerInputData : IHawkMessage
{
    public float rotation;
    public float progress;
    public float cementSpeed;

    public void Deserialize(HawkNetReader reader)
    {
        rotation = reader.ReadCompressedAngle();
        progress = reader.ReadCompressedSingleInput();
        cementSpeed = reader.ReadCompressedSingleInput();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedAngle(rotation);
        writer.WriteCompressedInput(progress);
        writer.WriteCompressedInput(cementSpeed);
    }
}
