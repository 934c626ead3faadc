// Stand-in for UnityEngine.Profiling (the engine is the host; written from the mod's callers only): memory from the .NET GC.
using System;

namespace UnityEngine.Profiling {
public static class Profiler {
    // What the heap holds now, what the process has committed for it, and what the scripts use.
    public static long GetTotalAllocatedMemoryLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
    public static long GetTotalReservedMemoryLong() => Math.Max(GC.GetGCMemoryInfo().TotalCommittedBytes, GC.GetGCMemoryInfo().HeapSizeBytes);
    public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
}
}
