/*
 * Stores a position and rotation pair, one full pose, for a roof.
 */
using UnityEngine;

public struct ConstructionRoofData
{
    public Vector3 position;
    public Quaternion rotation;
}
