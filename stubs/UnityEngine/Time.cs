// Stand-in for UnityEngine.Time (the engine is not here): the clock that StandIn/Engine.cs advances, frame by frame
// (1/60 s) and in fixed steps; scaled by timeScale. The "real" time is the simulated unscaled time, so that a test runs
// the same on any machine.
using System;

namespace UnityEngine
{
    public partial class Time
    {
        internal static double s_Time, s_UnscaledTime, s_RealTime, s_FixedTime, s_FixedUnscaledTime, s_LevelLoadTime;
        internal static float s_DeltaTime, s_UnscaledDeltaTime;
        internal static bool s_InFixed;

        public static float time => (float)(s_InFixed ? s_FixedTime : s_Time);
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        public static float fixedTime => (float)s_FixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void BeginFrame(float frameTime)
        {
            frameCount++;
            s_UnscaledDeltaTime = frameTime;
            s_UnscaledTime += frameTime;
            s_RealTime += frameTime;
            s_DeltaTime = Math.Min(frameTime, maximumDeltaTime) * timeScale;
            s_Time += s_DeltaTime;
        }

        // Moves to the next fixed step if scaled time has reached it.
        internal static bool NextFixedStep()
        {
            if (fixedDeltaTime <= 0f || s_FixedTime + fixedDeltaTime > s_Time + 1e-9)
                return false;
            s_FixedTime += fixedDeltaTime;
            s_FixedUnscaledTime += fixedDeltaTime;
            s_InFixed = true;
            return true;
        }

        internal static void EndFixedStep() => s_InFixed = false;

        internal static void LevelLoaded() => s_LevelLoadTime = s_Time;

        internal static void ResetTime()
        {
            s_Time = s_UnscaledTime = s_RealTime = s_FixedTime = s_FixedUnscaledTime = s_LevelLoadTime = 0;
            s_DeltaTime = s_UnscaledDeltaTime = 0f;
            s_InFixed = false;
            frameCount = 0;
            fixedDeltaTime = 0.02f;
            maximumDeltaTime = 1f / 3f;
            timeScale = 1f;
        }
    }
}
