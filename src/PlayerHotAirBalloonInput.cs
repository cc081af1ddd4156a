/*
 * Network message holding a camera Y axis angle, written and read as a compressed angle.
 */
using UnityEngine;

internal struct PlayerHotAirBalloonInput : HawkNetworking.IHawkMessage
{
    public float cameraYAxis;

    public void Deserialize(HawkNetworking.HawkNetReader reader)
    {
        cameraYAxis = reader.ReadCompressedAngle();
    }

    public void Serialize(HawkNetworking.HawkNetWriter writer)
    {
        writer.WriteCompressedAngle(cameraYAxis);
    }
}
