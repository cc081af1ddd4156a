// Engine members this stand-in needs until the engine stand-in has them; merged away later.
namespace UnityEngine
{
    public partial class Camera
    {
        public Matrix4x4 projectionMatrix { get; set; } = Matrix4x4.identity;
        public Matrix4x4 worldToCameraMatrix { get; set; } = Matrix4x4.identity;
    }
}
