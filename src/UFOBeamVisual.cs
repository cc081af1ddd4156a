/*
 * Network message carrying one local beam IK position; Serialize and Deserialize must use the
 * matching compressed-position calls with the same flag to stay symmetric.
 */
using UnityEngine;

internal struct UFOBeamVisual : HawkNetworking.IHawkMessage
{
    public Vector3 beamIKLocal;

    public void Deserialize(HawkNetworking.HawkNetReader reader)
    {
        beamIKLocal = reader.ReadCompressedPosition(false);
    }

    public void Serialize(HawkNetworking.HawkNetWriter writer)
    {
        writer.WriteCompressedPosition(beamIKLocal, false);
    }
}
