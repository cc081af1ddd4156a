/*
 * Four vegetable kinds, plus two serializable structs of identical layout, each pairing one
 * vegetable with a mesh, the second named for a whiteboard.
 */
using System;
using UnityEngine;

#region PUBLIC_API
public enum ScienceVegitable
{
    Bean,
    Cauliflower,
    Tomato,
    Corn,
}

[Serializable]
public struct ScienceVegitableMeshData
{
    public ScienceVegitable science;
    public Mesh mesh;
}

[Serializable]
public struct ScienceVegitableWhiteboardData
{
    public ScienceVegitable science;
    public Mesh mesh;
}
#endregion
