// Stand-in for UnityEngine.Mesh (the engine is not here): holds the vertices, uvs and indices set on it and works
// out its bounding box from its vertices; nothing is uploaded or drawn.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Mesh : Object
    {
        private Vector3[] vertexList = new Vector3[0];
        private readonly Dictionary<int, Vector2[]> uvChannels = new Dictionary<int, Vector2[]>();
        private readonly Dictionary<int, int[]> subMeshIndices = new Dictionary<int, int[]>();
        private readonly Dictionary<int, MeshTopology> subMeshTopology = new Dictionary<int, MeshTopology>();

        public Mesh()
        {
            name = "";
        }

        public Bounds bounds { get; set; }

        public void Clear()
        {
            vertexList = new Vector3[0];
            uvChannels.Clear();
            subMeshIndices.Clear();
            subMeshTopology.Clear();
            bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        // The mesh a skinned renderer bakes: nothing animates here, so the pose is the shared mesh itself.
        internal void CopyFrom(Mesh source, Vector3 scale)
        {
            Clear();
            vertexList = new Vector3[source.vertexList.Length];
            for (int i = 0; i < vertexList.Length; i++)
            {
                vertexList[i] = Vector3.Scale(source.vertexList[i], scale);
            }
            foreach (KeyValuePair<int, Vector2[]> channel in source.uvChannels)
            {
                uvChannels[channel.Key] = (Vector2[])channel.Value.Clone();
            }
            foreach (KeyValuePair<int, int[]> subMesh in source.subMeshIndices)
            {
                subMeshIndices[subMesh.Key] = (int[])subMesh.Value.Clone();
                subMeshTopology[subMesh.Key] = source.subMeshTopology[subMesh.Key];
            }
            bounds = RenderMath.BoundsOf(vertexList, vertexList.Length);
        }

        // Only a hint to the GPU upload in Unity.
        public void MarkDynamic()
        {
        }

        public void SetVertices(List<Vector3> inVertices, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            vertexList = inVertices.GetRange(start, length).ToArray();
        }

        public void SetVertices<T>(NativeArray<T> inVertices) where T : struct
        {
            vertexList = new Vector3[inVertices.Length];
            for (int i = 0; i < vertexList.Length; i++)
            {
                // Unboxing needs T to be exactly Vector3, so any other struct, such as a float3,
                // throws InvalidCastException here; Unity takes any 12-byte struct and reads its
                // bytes as positions.
                vertexList[i] = (Vector3)(object)inVertices[i];
            }
        }

        /// <summary>
        /// Any channel number is stored here, while Unity accepts only channels 0 to 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uvChannels[channel] = uvs.ToArray();

        public void SetUVs<T>(int channel, NativeArray<T> uvs) where T : struct
        {
            Vector2[] list = new Vector2[uvs.Length];
            for (int i = 0; i < list.Length; i++)
            {
                // As with vertices, only Vector2 itself unboxes; Unity also takes other layouts of
                // matching size.
                list[i] = (Vector2)(object)uvs[i];
            }
            uvChannels[channel] = list;
        }

        public void SetIndices(List<ushort> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            int[] list = new int[indices.Count];
            for (int i = 0; i < list.Length; i++)
            {
                list[i] = indices[i] + baseVertex;
            }
            StoreIndices(list, topology, submesh, calculateBounds);
        }

        public void SetIndices<T>(NativeArray<T> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) where T : struct
        {
            int[] list = new int[indices.Length];
            for (int i = 0; i < list.Length; i++)
            {
                list[i] = Convert.ToInt32(indices[i]) + baseVertex;
            }
            StoreIndices(list, topology, submesh, calculateBounds);
        }

        private void StoreIndices(int[] list, MeshTopology topology, int submesh, bool calculateBounds)
        {
            foreach (int index in list)
            {
                if (index < 0 || index >= vertexList.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + list.Length + ", VertexCount: " + vertexList.Length);
                    return;
                }
            }
            subMeshIndices[submesh] = list;
            subMeshTopology[submesh] = topology;
            if (calculateBounds)
            {
                bounds = RenderMath.BoundsOf(vertexList, vertexList.Length);
            }
        }
    }
}
