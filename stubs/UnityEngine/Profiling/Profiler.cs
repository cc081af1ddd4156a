// Stand-in for UnityEngine.Profiling.Profiler and Unity.Profiling.ProfilerMarker: no profiler here; samples do nothing and
// the engine's native memory figures are 0 (no native engine memory is allocated).
using System;

namespace UnityEngine.Profiling
{
    public sealed partial class Profiler
    {
        public static void BeginSample(string name)
        {
        }

        public static void EndSample()
        {
        }

        public static long GetTotalAllocatedMemoryLong() => 0L;
        public static long GetTotalReservedMemoryLong() => 0L;
        public static long GetTotalUnusedReservedMemoryLong() => 0L;
    }
}

namespace Unity.Profiling
{
    public struct ProfilerMarker
    {
        public ProfilerMarker(string name)
        {
        }

        public void Begin()
        {
        }

        public void End()
        {
        }

        public AutoScope Auto() => default;

        public struct AutoScope : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
