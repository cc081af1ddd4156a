// Engine members this stand-in needs until the engine stand-in has them; merged away later.
namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    public partial class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }
    }
}
