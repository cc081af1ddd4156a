// Stand-in for UnityEngine.LayerMask (the engine is not here): a bit mask of layers, with names from a fixed table
// (Unity's built-in layers plus the layer names the game asks for).
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct LayerMask
    {
        private int m_Mask;

        // Index = layer number; empty = unnamed. The game's own layers start at 8, Unity's first user layer.
        private static readonly string[] LayerNames =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Player", "Ragdoll", "OnlyRagdoll", "World", "Building", "DynamicObject", "Terrain", "Vehicle",
            "Wheel", "Road", "Tunnel", "Audio", "MeshDisplacement", "Visible", "Invisible", "Weather",
            "WaterCollide", "Minimap", "CameraCollide", "Player1", "Player2", "Player3", "Player4", "",
        };

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        // -1 for a name no layer has.
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
            {
                return -1;
            }
            return Array.IndexOf(LayerNames, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null)
            {
                throw new ArgumentNullException(nameof(layerNames));
            }
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }
}
