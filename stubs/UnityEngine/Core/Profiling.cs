// Stand-in of UnityEngine.Profiling, Unity.Profiling and UnityEngine.Scripting.GarbageCollector (UnityEngine), written from the mod's callers in src/.
// (ProfilerRecorderHandle and ProfilerRecorderDescription live in Unity.Profiling.LowLevel.Unsafe, as in Unity.)
// There is no engine profiler here: no recorder is available; memory figures are the managed runtime's (native engine memory is 0).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Profiling
{
    public sealed class Profiler
    {
        /// <summary>
        /// Setting it changes nothing here; in Unity it turns the profiler on or off.
        /// </summary>
        public static bool enabled { get; set; }

        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);

        public static long GetMonoHeapSizeLong()
        {
            long used = GC.GetTotalMemory(false);
            try
            {
                MethodInfo info = typeof(GC).GetMethod("GetGCMemoryInfo", Type.EmptyTypes);
                if (info != null)
                {
                    object mem = info.Invoke(null, null);
                    PropertyInfo heap = mem.GetType().GetProperty("HeapSizeBytes");
                    if (heap != null)
                    {
                        return Math.Max(used, (long)heap.GetValue(mem));
                    }
                }
            }
            catch (TargetInvocationException)
            {
            }
            return used;
        }

        public static long GetTotalAllocatedMemoryLong() => 0;

        public static long GetTotalReservedMemoryLong() => 0;

        public static long GetTotalUnusedReservedMemoryLong() => 0;

        public static void BeginSample(string name)
        {
        }

        public static void EndSample()
        {
        }
    }
}

namespace Unity.Profiling
{
    public enum ProfilerMarkerDataUnit : byte
    {
        Undefined = 0,
        TimeNanoseconds = 1,
        Bytes = 2,
        Count = 3,
        Percent = 4,
        FrequencyHz = 5
    }

    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0,
        StartImmediately = 1,
        KeepAliveDuringDomainReload = 2,
        CollectOnlyOnCurrentThread = 4,
        WrapAroundWhenCapacityReached = 8,
        SumAllSamplesInFrame = 16,
        GpuRecorder = 64,
        Default = 25
    }

    public readonly struct ProfilerCategory
    {
        public ProfilerCategory(string categoryName)
        {
            Name = categoryName;
        }

        public string Name { get; }

        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public static ProfilerCategory Physics => new ProfilerCategory("Physics");
        public static ProfilerCategory Audio => new ProfilerCategory("Audio");
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");

        public override string ToString() => Name;
    }

    public struct ProfilerRecorder : IDisposable
    {
        private bool created;

        /// <summary>
        /// Ignores all arguments and never starts, so IsRunning stays false even with
        /// StartImmediately set; Unity's recorder starts recording the named stat.
        /// </summary>
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            return new ProfilerRecorder { created = true };
        }

        /// <summary>Never valid: the stat does not exist without the engine.</summary>
        public bool Valid => false;

        public long LastValue => 0;

        public double LastValueAsDouble => 0;

        public long CurrentValue => 0;

        public int Count => 0;

        public bool IsRunning => false;

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public void Dispose()
        {
            created = false;
        }
    }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    using System.Collections.Generic;

    public readonly struct ProfilerRecorderHandle
    {
        internal readonly ulong handle;

        public bool Valid => handle != 0;

        /// <summary>No engine profiler runs here, so no recorder is available.</summary>
        public static void GetAvailable(List<ProfilerRecorderHandle> outRecorderHandleList)
        {
            outRecorderHandleList?.Clear();
        }

        public static ProfilerRecorderDescription GetDescription(ProfilerRecorderHandle handle)
        {
            throw new ArgumentException("ProfilerRecorderHandle is not initialized or is not available", nameof(handle));
        }
    }

    public readonly struct ProfilerRecorderDescription
    {
        public ProfilerCategory Category { get; }
        public string Name { get; }
        public ProfilerMarkerDataUnit UnitType { get; }
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode
        {
            Disabled = 0,
            Enabled = 1,
            Manual = 2
        }

        private static Mode mode = Mode.Enabled;

        public static event Action<Mode> GCModeChanged;

        public static Mode GCMode
        {
            get => mode;
            // Only stores the mode and raises the event; collection is unaffected, unlike Unity,
            // where Disabled and Manual stop automatic collection.
            set
            {
                if (mode == value)
                {
                    return;
                }
                mode = value;
                GCModeChanged?.Invoke(value);
            }
        }

        /// <summary>The stand-in's runtime has no incremental collector.</summary>
        public static bool isIncremental => false;

        public static ulong incrementalTimeSliceNanoseconds { get; set; } = 3000000;

        /// <summary>
        /// Ignores the budget, runs a full blocking GC.Collect and reports no work left; Unity does
        /// one time-sliced step and returns true while work remains.
        /// </summary>
        public static bool CollectIncremental(ulong nanoseconds = 0)
        {
            GC.Collect();
            return false;
        }
    }
}
