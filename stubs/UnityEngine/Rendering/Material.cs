// Stand-in for UnityEngine.Material, MaterialPropertyBlock and Shader (the engine is not here): they keep the
// property values set on them, by name or by Shader.PropertyToID id, so Get returns what Set stored; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Property values keyed by Shader.PropertyToID ids; unset ones read as zero/default.
    internal sealed partial class ShaderPropertyStore
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void Set(int id, object value) => values[id] = value;

        public T Get<T>(int id, T fallback = default) => values.TryGetValue(id, out object v) && v is T t ? t : fallback;

        public void CopyFrom(ShaderPropertyStore other)
        {
            values.Clear();
            foreach (KeyValuePair<int, object> pair in other.values)
            {
                values[pair.Key] = pair.Value;
            }
        }

    }

    public partial class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int MainTexStId = Shader.PropertyToID("_MainTex_ST");

        private readonly ShaderPropertyStore properties = new ShaderPropertyStore();
        internal Renderer instanceOwner;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader is null ? "" : shader.name;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            properties.CopyFrom(source.properties);
        }

        public Shader shader { get; set; }

        /// <summary>
        /// With no shaders there are no property defaults, so a color never set reads as (0,0,0,0).
        /// In Unity it reads as the shader's default, and Unity logs an error if the shader has no
        /// _Color.
        /// </summary>
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => properties.Get<Texture>(MainTexId); set => SetTexture(MainTexId, value); }

        public Vector2 mainTextureOffset
        {
            get
            {
                Vector4 st = properties.Get(MainTexStId, new Vector4(1f, 1f, 0f, 0f));
                return new Vector2(st.z, st.w);
            }
            set
            {
                Vector4 st = properties.Get(MainTexStId, new Vector4(1f, 1f, 0f, 0f));
                properties.Set(MainTexStId, new Vector4(st.x, st.y, value.x, value.y));
            }
        }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => properties.Set(nameID, value);
        public Color GetColor(int nameID) => properties.Get<Color>(nameID);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => properties.Set(nameID, value);
        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => properties.Set(nameID, (float)value);
        public int GetInt(string name) => (int)properties.Get<float>(Shader.PropertyToID(name));
        public void SetVector(int nameID, Vector4 value) => properties.Set(nameID, value);
        public void SetTexture(int nameID, Texture value) => properties.Set(nameID, value);
    }

    public sealed partial class MaterialPropertyBlock
    {
        private readonly ShaderPropertyStore properties = new ShaderPropertyStore();

        internal void CopyFrom(MaterialPropertyBlock other) => properties.CopyFrom(other.properties);
        public void SetColor(int nameID, Color value) => properties.Set(nameID, value);
        public Color GetColor(int nameID) => properties.Get<Color>(nameID);
        public void SetFloat(int nameID, float value) => properties.Set(nameID, value);
        public float GetFloat(int nameID) => properties.Get<float>(nameID);
        public void SetVector(int nameID, Vector4 value) => properties.Set(nameID, value);
    }

    public sealed partial class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        // Each distinct name gets the next id, so an id stays the same for the whole run.
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id))
                {
                    id = ids.Count + 1;
                    ids[name] = id;
                }
                return id;
            }
        }

        // No shaders are loaded here: a shader is a name for materials to carry.
        public static Shader Find(string name) => new Shader { name = name };
    }
}
