/*
 * Three liquid kinds, plus a serializable struct pairing one liquid with a mesh.
 */
using System;
using UnityEngine;

#region PUBLIC_API
public enum ScienceLiquid
{
    Red,
    Purple,
    Orange,
}

[Serializable]
public struct ScienceLiquidMeshData
{
    public ScienceLiquid science;
    public Mesh mesh;
}
#endregion
