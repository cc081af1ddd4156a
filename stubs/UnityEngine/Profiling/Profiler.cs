// Stand-in for UnityEngine.Profiling.Profiler: no profiler here; the engine's native memory figures are 0 (no native
// engine memory is allocated).

namespace UnityEngine.Profiling
{
    public sealed partial class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() => 0L;
        public static long GetTotalReservedMemoryLong() => 0L;
        public static long GetTotalUnusedReservedMemoryLong() => 0L;
    }
}
