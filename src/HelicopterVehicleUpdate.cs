/*
 * Carries the helicopter's acceleration input as a network message, written and read as a single
 * compressed value in the same order.
 */
using UnityEngine;

internal struct HelicopterVehicleUpdate : HawkNetworking.IHawkMessage
{
    public float accelerationInput;

    public void Deserialize(HawkNetworking.HawkNetReader reader)
    {
        accelerationInput = reader.ReadCompressedSingleInput();
    }

    public void Serialize(HawkNetworking.HawkNetWriter writer)
    {
        writer.WriteCompressedInput(accelerationInput);
    }
}
