// Engine members this stand-in needs until the engine stand-in has them; merged away later.
using System;

namespace UnityEngine
{
    public partial struct Vector3
    {
        public Vector3 normalized
        {
            get
            {
                float m = magnitude;
                return m > 1E-05f ? this / m : zero;
            }
        }

        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
    }

    public partial struct Quaternion
    {
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public partial struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = Vector3.Min(min, point);
            Vector3 hi = Vector3.Max(max, point);
            center = (lo + hi) * 0.5f;
            size = hi - lo;
        }
    }

    public partial struct Ray
    {
        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4
    }

    public partial struct NativeArray<T> where T : struct
    {
        private T[] items;

        public NativeArray(int length, Allocator allocator)
        {
            items = new T[length];
        }

        public int Length => items == null ? 0 : items.Length;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }
    }
}

namespace Unity.Jobs
{
    public partial struct JobHandle
    {
        public void Complete()
        {
        }
    }
}

namespace UnityEngine
{
    public partial class Texture : Object
    {
    }

    public partial class Texture2D : Texture
    {
    }
}
