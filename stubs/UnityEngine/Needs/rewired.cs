// Engine members this stand-in needs until the engine stand-in has them; merged away later.
namespace UnityEngine
{
    public partial class Time
    {
        public static int frameCount { get; internal set; }
    }

    public partial class Renderer : Component
    {
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
    }

    public partial class Texture : Object
    {
    }

    public sealed partial class Sprite : Object
    {
    }

    public sealed partial class Camera : Behaviour
    {
    }
}

namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour
    {
    }

    public abstract partial class BaseInputModule : UIBehaviour
    {
        public abstract void Process();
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

    public partial struct NativeArray<T> : System.IDisposable where T : struct
    {
        private T[] items;

        public NativeArray(int length, Allocator allocator)
        {
            items = new T[length];
        }

        public int Length => items != null ? items.Length : 0;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public void Dispose()
        {
            items = null;
        }
    }
}
