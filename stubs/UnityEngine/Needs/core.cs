// Engine members this stand-in needs until the engine stand-in has them; merged away later.
namespace UnityEngine
{
    public partial struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }
}
