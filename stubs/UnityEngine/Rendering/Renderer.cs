// Stand-in for UnityEngine.Renderer and its kinds (MeshRenderer, SkinnedMeshRenderer, LineRenderer, TrailRenderer,
// SpriteRenderer) and MeshFilter (the engine is not here): they hold their materials, property blocks and settings;
// nothing is drawn. `material` makes this renderer's own copy of the shared material on first use, as Unity does.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        private Material[] sharedList = new Material[0];
        private readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => sharedList.Length > 0 ? sharedList[0] : null;
            set
            {
                if (sharedList.Length == 0)
                {
                    sharedList = new Material[1];
                }
                sharedList[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])sharedList.Clone();
            set => sharedList = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public Material material
        {
            get => sharedList.Length > 0 ? Instanced(0) : null;
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < sharedList.Length; i++)
                {
                    Instanced(i);
                }
                return sharedMaterials;
            }
            set => sharedMaterials = value;
        }

        // Replaces slot i with this renderer's own copy unless it already is one.
        private Material Instanced(int i)
        {
            Material m = sharedList[i];
            if (m is null || m.instanceOwner == this)
            {
                return m;
            }
            Material copy = new Material(m) { name = m.name + " (Instance)", instanceOwner = this };
            sharedList[i] = copy;
            return copy;
        }

        // The whole renderer's block is kept under -1, a material slot's under its index.
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetBlock(-1, properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetBlock(materialIndex, properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest) => GetBlock(-1, dest);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetBlock(materialIndex, dest);

        private void SetBlock(int key, MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                blocks.Remove(key);
                return;
            }
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            blocks[key] = copy;
        }

        private void GetBlock(int key, MaterialPropertyBlock dest)
        {
            dest.CopyFrom(blocks.TryGetValue(key, out MaterialPropertyBlock kept) ? kept : new MaterialPropertyBlock());
        }

        // World-space box: the kind's local box (if any) carried by the transform, else a point at its position.
        public Bounds bounds
        {
            get
            {
                Bounds? local = LocalBounds();
                return local.HasValue ? RenderMath.TransformBounds(transform.localToWorldMatrix, local.Value) : new Bounds(transform.position, Vector3.zero);
            }
        }

        /// <summary>
        /// Only MeshRenderer and SkinnedMeshRenderer give a local box here. A LineRenderer,
        /// TrailRenderer or SpriteRenderer therefore has a zero-size box at its transform's
        /// position, while Unity sizes those boxes around their points, trail or sprite.
        /// </summary>
        internal virtual Bounds? LocalBounds() => null;
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds? LocalBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            return mesh != null ? mesh.bounds : (Bounds?)null;
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        private Transform[] boneList = new Transform[0];

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }

        /// <summary>
        /// Hands the shared mesh and either lossyScale or Vector3.one to CopyFrom, and never reads
        /// bones or rootBone, while Unity bakes the pose the bones give the mesh. With no shared
        /// mesh, the given mesh is left as it was.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (sharedMesh != null)
            {
                mesh.CopyFrom(sharedMesh, useScale ? transform.lossyScale : Vector3.one);
            }
        }

        public Transform[] bones
        {
            get => (Transform[])boneList.Clone();
            set => boneList = value != null ? (Transform[])value.Clone() : new Transform[0];
        }

        internal override Bounds? LocalBounds() => sharedMesh != null ? sharedMesh.bounds : (Bounds?)null;
    }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];

        public void SetPositions(Vector3[] positions)
        {
            Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
        }
    }

    public partial class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
    }

    public partial class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
    }

    public sealed partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
