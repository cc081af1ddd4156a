// Engine members this stand-in needs until the engine stand-in has them; merged away later.
namespace UnityEngine
{
    public partial class Time
    {
        public static int frameCount { get; internal set; }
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

namespace UnityEngine
{
    public partial class Renderer : Component
    {
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
    }

    public sealed partial class Sprite : Object
    {
    }
}
