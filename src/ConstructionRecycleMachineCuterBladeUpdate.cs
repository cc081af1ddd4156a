/*
 * Network message that carries the blade position value, written and read with the matching
 * compressed input methods.
 */
using HawkNetworking;
using UnityEngine;

public struct ConstructionRecycleMachineCuterBladeUpdate : IHawkMessage
{
    public float bladeValue;

    public void Deserialize(HawkNetReader reader)
    {
        bladeValue = reader.ReadCompressedSingleInput();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(bladeValue);
    }
}
