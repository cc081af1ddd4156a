// Stand-in for UnityEngine.Light, LensFlare, Projector, ReflectionProbe, LOD/LODGroup and RenderSettings (the engine
// is not here): they hold what is set on them; nothing is lit or drawn.
using System;

namespace UnityEngine
{
    public sealed partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float shadowStrength { get; set; } = 1f;
    }

    // Only switched on and off by the game.
    public sealed partial class Projector : Behaviour
    {
    }

    public sealed partial class ReflectionProbe : Behaviour
    {
    }

    public sealed partial class LensFlare : Behaviour
    {
        public float brightness { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public partial struct LOD
    {
        public Renderer[] renderers;
    }

    public partial class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];

        public LOD[] GetLODs() => (LOD[])lods.Clone();
        public void SetLODs(LOD[] scriptingLODs) => lods = (LOD[])scriptingLODs.Clone();

        // Bounds are only used for culling by distance, which does not happen here.
        public void RecalculateBounds()
        {
        }
    }

    public sealed partial class RenderSettings : Object
    {
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogEndDistance { get; set; } = 300f;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Material skybox { get; set; }
    }
}
