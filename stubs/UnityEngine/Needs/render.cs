// Engine members this stand-in needs until the engine stand-in has them; merged away later.
using System;

namespace UnityEngine
{
    public partial struct Rect
    {
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public partial struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 extents { get => size * 0.5f; set => size = value * 2f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public partial struct Ray
    {
        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            float m = direction.magnitude;
            this.direction = m > 1e-5f ? direction / m : Vector3.zero;
        }
    }
}

namespace Unity.Collections
{
    public partial struct NativeArray<T> where T : struct
    {
        private T[] items;

        public int Length => items == null ? 0 : items.Length;

        public T this[int index] { get => items[index]; set => items[index] = value; }
    }
}
