/*
 * Four ore kinds, plus a serializable struct pairing one ore with a mesh.
 */
using System;
using UnityEngine;

#region PUBLIC_API
public enum ScienceOre
{
    Iron,
    Gold,
    Diamond,
    Uranium,
}

[Serializable]
public struct ScienceOreMeshData
{
    public ScienceOre science;
    public Mesh mesh;
}
#endregion
