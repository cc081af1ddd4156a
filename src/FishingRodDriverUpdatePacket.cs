/*
 * Network message carrying a fishing rod's driver state: the rod angle, four compressed input
 * values and five flags.
 */
using HawkNetworking;
using UnityEngine;

public struct FishingRodDriverUpdatePacket : IHawkMessage
{
    public float yRodAngle;
    public float preparingValue;
    public float catchingOffsetXValue;
    public float catchingOffsetZValue;
    public float catchingOffsetYValue;

    public bool bFishPulling;
    public bool bFishCaught;
    public bool bDirectionX;
    public bool bIsReelingIn;
    public bool bSuccessingPullingRod;

    public void Deserialize(HawkNetReader reader)
    {
        // Deserialize must read the fields in exactly the order Serialize writes them, and each
        // compressed read must match its compressed write.
        yRodAngle = reader.ReadCompressedAngle();
        preparingValue = reader.ReadCompressedSingleInput();
        catchingOffsetXValue = reader.ReadCompressedSingleInput();
        catchingOffsetZValue = reader.ReadCompressedSingleInput();
        catchingOffsetYValue = reader.ReadCompressedSingleInput();

        bFishPulling = reader.ReadBoolean();
        bFishCaught = reader.ReadBoolean();
        bDirectionX = reader.ReadBoolean();
        bIsReelingIn = reader.ReadBoolean();
        bSuccessingPullingRod = reader.ReadBoolean();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedAngle(yRodAngle);
        writer.WriteCompressedInput(preparingValue);
        writer.WriteCompressedInput(catchingOffsetXValue);
        writer.WriteCompressedInput(catchingOffsetZValue);
        writer.WriteCompressedInput(catchingOffsetYValue);

        // The five flags follow the floats as plain booleans, in the same order that Deserialize
        // reads them.
        writer.Write(bFishPulling);
        writer.Write(bFishCaught);
        writer.Write(bDirectionX);
        writer.Write(bIsReelingIn);
        writer.Write(bSuccessingPullingRod);
    }
}
