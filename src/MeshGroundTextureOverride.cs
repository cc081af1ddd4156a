/*
 * Holds touched and untouched textures, each with a matching normal map.
 */
using System;
using UnityEngine;

[Serializable]
public struct MeshGroundTextureOverride
{
    public Texture touched;
    public Texture notTouched;

    public Texture touchedNormal;
    public Texture notTouchedNormal;
}
