// Stand-in for UnityEngine.Terrain, TerrainData, TerrainLayer and DetailPrototype (the engine is not here): holders of
// what is set on them; nothing is painted, so every alphamap weight reads 0.
using System;

namespace UnityEngine
{
    public partial class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
    }

    public sealed partial class TerrainData : Object
    {
        private DetailPrototype[] details = new DetailPrototype[0];

        public Vector3 size { get; set; }
        public int alphamapResolution { get; set; } = 16;
        public int alphamapWidth => alphamapResolution;
        public int alphamapHeight => alphamapResolution;
        public TerrainLayer[] terrainLayers { get; set; } = new TerrainLayer[0];
        public Color wavingGrassTint { get; set; }

        // As in Unity, the array handed out is a copy; assigning it back stores the change.
        public DetailPrototype[] detailPrototypes
        {
            get => (DetailPrototype[])details.Clone();
            set => details = value == null ? new DetailPrototype[0] : (DetailPrototype[])value.Clone();
        }

        public float[,,] GetAlphamaps(int x, int y, int width, int height) => new float[height, width, terrainLayers.Length];
    }

    public sealed partial class TerrainLayer : Object
    {
    }

    public sealed partial class DetailPrototype
    {
        public Texture2D prototypeTexture { get; set; }
        public Color healthyColor { get; set; }
        public Color dryColor { get; set; }
    }
}
