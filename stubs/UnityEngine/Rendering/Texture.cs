// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture and Sprite (the engine is not here): a Texture2D keeps
// its pixels (stored at its format's precision) and writes/reads raw data in that format's byte layout; a
// RenderTexture is a sized target that nothing draws into; a Sprite is a rectangle of a texture.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed partial class Texture2D : Texture
    {
        private Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// The mipChain argument is ignored and only one full-size level of pixels is kept, whereas
        /// Unity with mipChain true also allocates the smaller mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            name = "";
            pixels = new Color[width * height];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = Stored(Color.clear);
            }
        }

        public TextureFormat format { get; }

        // Out-of-range coordinates repeat or clamp by wrapMode, as Unity samples them.
        public Color GetPixel(int x, int y) => pixels[Index(x, width) + Index(y, height) * width];

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                pixels[x + y * width] = Stored(color);
            }
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length)
            {
                throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available in the source array. (Source array size is " + colors.Length + ", texture size " + width + "x" + height + ")");
            }
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = Stored(colors[i]);
            }
        }

        // Uploading to a GPU has nothing to do here: the pixels are already kept.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        // Nothing is ever drawn, so the pixels read from the active render target (or the screen) are empty.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    SetPixel(destX + x, destY + y, Color.clear);
                }
            }
        }

        // Level 0 only, rows from the bottom, each pixel's channels in the order the format names them.
        public byte[] GetRawTextureData()
        {
            Layout layout = LayoutOf(format);
            int pixelSize = layout.channels.Length * layout.bytes;
            byte[] data = new byte[pixels.Length * pixelSize];
            for (int i = 0; i < pixels.Length; i++)
            {
                for (int c = 0; c < layout.channels.Length; c++)
                {
                    WriteChannel(data, i * pixelSize + c * layout.bytes, layout.bytes, Channel(pixels[i], layout.channels[c]));
                }
            }
            return data;
        }

        public void LoadRawTextureData(byte[] data)
        {
            Layout layout = LayoutOf(format);
            int pixelSize = layout.channels.Length * layout.bytes;
            if (data == null || data.Length < pixels.Length * pixelSize)
            {
                throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            for (int i = 0; i < pixels.Length; i++)
            {
                Color color = layout.missing;
                for (int c = 0; c < layout.channels.Length; c++)
                {
                    SetChannel(ref color, layout.channels[c], ReadChannel(data, i * pixelSize + c * layout.bytes, layout.bytes));
                }
                pixels[i] = color;
            }
        }

        private int Index(int i, int size)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                return ((i % size) + size) % size;
            }
            return Math.Clamp(i, 0, size - 1);
        }

        private readonly struct Layout
        {
            public readonly string channels;
            public readonly int bytes;
            public readonly Color missing;

            public Layout(string channels, int bytes, Color missing)
            {
                this.channels = channels;
                this.bytes = bytes;
                this.missing = missing;
            }
        }

        private static Layout LayoutOf(TextureFormat format)
        {
            Color black = new Color(0f, 0f, 0f, 1f);
            switch (format)
            {
                case TextureFormat.Alpha8: return new Layout("a", 1, new Color(1f, 1f, 1f, 0f));
                case TextureFormat.R8: return new Layout("r", 1, black);
                case TextureFormat.RGB24: return new Layout("rgb", 1, black);
                case TextureFormat.ARGB32: return new Layout("argb", 1, black);
                case TextureFormat.BGRA32: return new Layout("bgra", 1, black);
                case TextureFormat.RHalf: return new Layout("r", 2, black);
                case TextureFormat.RGHalf: return new Layout("rg", 2, black);
                case TextureFormat.RGBAHalf: return new Layout("rgba", 2, black);
                case TextureFormat.RFloat: return new Layout("r", 4, black);
                case TextureFormat.RGFloat: return new Layout("rg", 4, black);
                case TextureFormat.RGBAFloat: return new Layout("rgba", 4, black);
                // Every other format, compressed ones included, is kept and laid out here as four
                // 8-bit channels in RGBA order, unlike Unity, which keeps each format's own layout
                // (for example 16 bits a pixel for RGB565, or blocks for DXT formats).
                default: return new Layout("rgba", 1, black);
            }
        }

        // The colour as this format keeps it: missing channels filled, each channel at the format's precision.
        private Color Stored(Color color)
        {
            Layout layout = LayoutOf(format);
            Color kept = layout.missing;
            foreach (char c in layout.channels)
            {
                byte[] cell = new byte[layout.bytes];
                WriteChannel(cell, 0, layout.bytes, Channel(color, c));
                SetChannel(ref kept, c, ReadChannel(cell, 0, layout.bytes));
            }
            return kept;
        }

        private static float Channel(Color color, char c) => c == 'r' ? color.r : c == 'g' ? color.g : c == 'b' ? color.b : color.a;

        private static void SetChannel(ref Color color, char c, float v)
        {
            switch (c)
            {
                case 'r': color.r = v; break;
                case 'g': color.g = v; break;
                case 'b': color.b = v; break;
                default: color.a = v; break;
            }
        }

        private static void WriteChannel(byte[] data, int offset, int bytes, float v)
        {
            if (bytes == 1)
            {
                data[offset] = (byte)MathF.Round(Math.Clamp(v, 0f, 1f) * 255f);
            }
            else if (bytes == 2)
            {
                BitConverter.TryWriteBytes(new Span<byte>(data, offset, 2), (Half)v);
            }
            else
            {
                BitConverter.TryWriteBytes(new Span<byte>(data, offset, 4), v);
            }
        }

        private static float ReadChannel(byte[] data, int offset, int bytes)
        {
            if (bytes == 1)
            {
                return data[offset] / 255f;
            }
            return bytes == 2 ? (float)BitConverter.ToHalf(data, offset) : BitConverter.ToSingle(data, offset);
        }
    }

    public partial class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        /// <summary>
        /// Only the size is kept: depth, format and readWrite are dropped, whereas Unity's
        /// RenderTexture keeps them and reports them through its depth and format properties.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
            name = "";
        }

        // The target that ReadPixels reads and cameras without a targetTexture would draw to; null is the screen.
        public static RenderTexture active { get; set; }

        // Frees the GPU copy in Unity; there is none here.
        public void Release()
        {
        }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Only the texture and rectangle are kept, and Create drops its pivot argument, whereas
        /// Unity's sprite keeps it and reports it as its pivot.
        /// </summary>
        public Rect rect { get; private set; }

        // The one way to make a sprite outside an asset: a rectangle of a texture.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, name = "" };
    }
}
