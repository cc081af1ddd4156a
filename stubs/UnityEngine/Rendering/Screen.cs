// Stand-in for UnityEngine.Screen, Resolution, Cursor, QualitySettings, SystemInfo and
// UnityEngine.Rendering.SplashScreen (the engine is not here): a 1920x1080 window at 60 Hz that SetResolution
// resizes, and settings that keep what is set on them. There is no graphics device or render thread.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }

        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    public sealed partial class Screen
    {
        private static Resolution window = Sized(1920, 1080, 60);

        private static Resolution Sized(int width, int height, int refreshRate) => new Resolution { width = width, height = height, refreshRate = refreshRate };

        public static int width => window.width;
        public static int height => window.height;
        public static Resolution currentResolution => window;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        // A few common monitor sizes, smallest first, as Unity lists them.
        public static Resolution[] resolutions => new[]
        {
            Sized(1280, 720, 60), Sized(1366, 768, 60), Sized(1600, 900, 60), Sized(1920, 1080, 60), Sized(2560, 1440, 60), Sized(3840, 2160, 60),
        };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, int preferredRefreshRate)
        {
            window = Sized(width, height, preferredRefreshRate > 0 ? preferredRefreshRate : window.refreshRate);
            fullScreenMode = fullscreenMode;
        }
    }

    public sealed partial class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }

    public sealed partial class QualitySettings : Object
    {
        private static int level = 5;

        // Unity's default quality levels; a new project starts on the last, Ultra (shadows All, resolution VeryHigh).
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int vSyncCount { get; set; } = 1;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.VeryHigh;

        public static int GetQualityLevel() => level;

        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            level = Math.Clamp(index, 0, names.Length - 1);
        }
    }

    public sealed partial class SystemInfo
    {
        public static bool graphicsMultiThreaded => false;
        public static RenderingThreadingMode renderingThreadingMode => RenderingThreadingMode.Direct;
    }
}

namespace UnityEngine.Rendering
{
    public enum RenderingThreadingMode { Direct }

    public partial class SplashScreen
    {
        // No splash screen is shown here.
        public static bool isFinished => true;
    }
}

namespace UnityEngine
{
    // Stand-in for UnityEngine.ScreenCapture: nothing is drawn here, so there is no picture to save.
    public static partial class ScreenCapture
    {
        public static void CaptureScreenshot(string filename, int superSize)
        {
        }
    }
}
