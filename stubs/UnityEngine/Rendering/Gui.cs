// Stand-in for UnityEngine.GUI, GUIStyle, GUIContent, Gizmos, Graphics and TextMesh (the engine is not here):
// immediate-mode drawing does nothing (OnGUI and OnDrawGizmos are never called here); state set on them is kept.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class GUI
    {
        public static Matrix4x4 matrix { get; set; } = new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        public static void Box(Rect position, Texture image)
        {
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
        }
    }

    public sealed partial class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public sealed partial class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }

        // No fonts here: a fixed advance of half the font size per character and a line height of the font size
        // (the default size 0 counts as 13, Unity's default font size).
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            string[] lines = (content.text ?? "").Split('\n');
            int longest = 0;
            foreach (string line in lines)
            {
                longest = Math.Max(longest, line.Length);
            }
            return new Vector2(longest * size * 0.5f, lines.Length * size);
        }
    }

    public sealed partial class GUIContent
    {
        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }

    public sealed partial class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawCube(Vector3 center, Vector3 size)
        {
        }

        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
        }

        public static void DrawSphere(Vector3 center, float radius)
        {
        }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }

        public static void DrawIcon(Vector3 center, string name)
        {
        }

        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation)
        {
        }
    }

    public sealed partial class Graphics
    {
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer, Camera camera)
        {
        }
    }

    public sealed partial class TextMesh : Component
    {
        public string text { get; set; }
    }
}
