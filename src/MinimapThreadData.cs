/*
 * Reusable lists of vertex positions, UVs and 16-bit indices, each preallocated for 5×1024
 * entries.
 */
using System.Collections.Generic;
using UnityEngine;

internal class MinimapThreadData
{
    const int MAX_VERTICES = 5 * 1024;

    public List<Vector3> vertices = new List<Vector3>(MAX_VERTICES);
    public List<Vector2> uvs = new List<Vector2>(MAX_VERTICES);
    public List<ushort> indices = new List<ushort>(MAX_VERTICES);
}
