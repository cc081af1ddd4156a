// Stand-in for the engine's rendering enums (UnityEngine and UnityEngine.Rendering; the engine is not here), with
// Unity's documented values.
using System;

namespace UnityEngine
{
    public enum ShadowQuality { Disable, HardOnly, All }
    public enum ShadowResolution { Low, Medium, High, VeryHigh }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum CursorLockMode { None, Locked, Confined }
    /// <summary>
    /// FilterMode, TextureWrapMode and every enum below carry only some of Unity's members at
    /// Unity's values; for example, FilterMode has no Trilinear and TextureWrapMode has no Mirror.
    /// </summary>
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7, RGB111110Float = 22 }
    public enum RenderTextureReadWrite { Default }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    [Flags]
    public enum DepthTextureMode { None = 0 }
    public enum LightType { Directional = 1, Point = 2 }
    public enum MeshTopology { Triangles = 0, Quads = 2 }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum CompareFunction { NotEqual = 6 }
    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontRecalculateBounds = 8 }
}
