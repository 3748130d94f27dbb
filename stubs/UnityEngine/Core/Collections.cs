// Stand-in of Unity.Collections (NativeArray over a managed array) and Unity.Jobs (jobs run at once when scheduled), written from the mod's callers in src/.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class WriteOnlyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableParallelForRestrictionAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DeallocateOnJobCompletionAttribute : Attribute
    {
    }

    /// <summary>A NativeArray here is a window (offset, length) on a managed array; sub-arrays share it.</summary>
    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        internal T[] m_Buffer;
        internal int m_Offset;
        internal int m_Length;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            }
            // The allocator and options are ignored, so memory is always a zeroed managed array
            // even with UninitializedMemory. Invalid and None are accepted here, whereas Unity
            // throws ArgumentException for an allocator of None or below.
            m_Buffer = new T[length];
            m_Offset = 0;
            m_Length = length;
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }
            m_Buffer = (T[])array.Clone();
            m_Offset = 0;
            m_Length = array.Length;
        }

        public NativeArray(NativeArray<T> array, Allocator allocator)
        {
            m_Buffer = array.ToArray();
            m_Offset = 0;
            m_Length = m_Buffer.Length;
        }

        /// <summary>Stand-in: a NativeArray that is a view on the given array (no copy), as engine data views are.</summary>
        internal static NativeArray<T> View(T[] array, int offset, int length)
        {
            return new NativeArray<T> { m_Buffer = array, m_Offset = offset, m_Length = length };
        }

        public bool IsCreated => m_Buffer != null;

        public int Length => m_Length;

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                return m_Buffer[m_Offset + index];
            }
            set
            {
                CheckIndex(index);
                m_Buffer[m_Offset + index] = value;
            }
        }

        private void CheckIndex(int index)
        {
            if (m_Buffer == null)
            {
                throw new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it");
            }
            if ((uint)index >= (uint)m_Length)
            {
                throw new IndexOutOfRangeException("Index " + index + " is out of range of '" + m_Length + "' Length.");
            }
        }

        public void Dispose()
        {
            // Only this copy of the struct forgets the buffer, and other copies and sub-arrays
            // still read and write it. In Unity the native memory is freed for every copy.
            m_Buffer = null;
            m_Length = 0;
        }

        public Jobs.JobHandle Dispose(Jobs.JobHandle inputDeps)
        {
            // The array is disposed at once instead of being released after inputDeps, and
            // inputDeps is handed back unchanged where Unity returns a new handle for the dispose
            // job.
            Dispose();
            return inputDeps;
        }

        public T[] ToArray()
        {
            T[] a = new T[m_Length];
            if (m_Length > 0)
            {
                Array.Copy(m_Buffer, m_Offset, a, 0, m_Length);
            }
            return a;
        }

        public void CopyFrom(T[] array) => Copy(array, this);
        public void CopyFrom(NativeArray<T> array) => Copy(array, this);
        public void CopyTo(T[] array) => Copy(this, array);
        public void CopyTo(NativeArray<T> array) => Copy(this, array);

        public NativeArray<T> GetSubArray(int start, int length)
        {
            if (start < 0 || length < 0 || start + length > m_Length)
            {
                throw new ArgumentOutOfRangeException(nameof(start), "Sub-array range " + start + ".." + (start + length) + " is outside 0.." + m_Length);
            }
            return new NativeArray<T> { m_Buffer = m_Buffer, m_Offset = m_Offset + start, m_Length = length };
        }

        public static void Copy(NativeArray<T> src, NativeArray<T> dst) => Copy(src, 0, dst, 0, CheckSame(src.Length, dst.Length));
        public static void Copy(T[] src, NativeArray<T> dst) => Copy(src, 0, dst, 0, CheckSame(src.Length, dst.Length));
        public static void Copy(NativeArray<T> src, T[] dst) => Copy(src, 0, dst, 0, CheckSame(src.Length, dst.Length));
        public static void Copy(NativeArray<T> src, NativeArray<T> dst, int length) => Copy(src, 0, dst, 0, length);
        public static void Copy(T[] src, NativeArray<T> dst, int length) => Copy(src, 0, dst, 0, length);
        public static void Copy(NativeArray<T> src, T[] dst, int length) => Copy(src, 0, dst, 0, length);

        private static int CheckSame(int a, int b)
        {
            if (a != b)
            {
                throw new ArgumentException("source and destination length must be the same");
            }
            return a;
        }

        private static void CheckRange(int index, int length, int total, string what)
        {
            if (index < 0 || length < 0 || index + length > total)
            {
                throw new ArgumentOutOfRangeException(what, what + " range " + index + ".." + (index + length) + " is outside 0.." + total);
            }
        }

        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
        {
            CheckRange(srcIndex, length, src.Length, "src");
            CheckRange(dstIndex, length, dst.Length, "dst");
            Array.Copy(src.m_Buffer, src.m_Offset + srcIndex, dst.m_Buffer, dst.m_Offset + dstIndex, length);
        }

        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
        {
            CheckRange(srcIndex, length, src.Length, "src");
            CheckRange(dstIndex, length, dst.Length, "dst");
            Array.Copy(src, srcIndex, dst.m_Buffer, dst.m_Offset + dstIndex, length);
        }

        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length)
        {
            CheckRange(srcIndex, length, src.Length, "src");
            CheckRange(dstIndex, length, dst.Length, "dst");
            Array.Copy(src.m_Buffer, src.m_Offset + srcIndex, dst, dstIndex, length);
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < m_Length; i++)
            {
                yield return m_Buffer[m_Offset + i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => ReferenceEquals(m_Buffer, other.m_Buffer) && m_Offset == other.m_Offset && m_Length == other.m_Length;
        public override bool Equals(object obj) => obj is NativeArray<T> o && Equals(o);
        public override int GetHashCode() => (m_Buffer?.GetHashCode() ?? 0) ^ m_Offset ^ (m_Length << 8);
        public static bool operator ==(NativeArray<T> left, NativeArray<T> right) => left.Equals(right);
        public static bool operator !=(NativeArray<T> left, NativeArray<T> right) => !left.Equals(right);
    }
}

namespace Unity.Jobs
{
    /// <summary>Jobs run to the end when scheduled, so every handle is complete.</summary>
    public struct JobHandle : IEquatable<JobHandle>
    {
        public bool IsCompleted => true;

        public void Complete()
        {
        }

        public static void ScheduleBatchedJobs()
        {
        }

        public static void CompleteAll(ref JobHandle job0, ref JobHandle job1)
        {
        }

        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1) => default;

        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1, JobHandle job2) => default;

        public static bool CheckFenceIsDependencyOrDidSyncFence(JobHandle jobHandle, JobHandle dependsOn) => true;

        public bool Equals(JobHandle other) => true;
        public override bool Equals(object obj) => obj is JobHandle;
        public override int GetHashCode() => 0;
    }

    public interface IJob
    {
        void Execute();
    }

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            jobData.Execute();
            return default;
        }

        public static void Run<T>(this T jobData) where T : struct, IJob
        {
            jobData.Execute();
        }
    }

    public static class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            // innerloopBatchCount and dependsOn are ignored, and indices run one by one in
            // ascending order on the calling thread. Unity splits them into batches on worker
            // threads in no fixed order.
            for (int i = 0; i < arrayLength; i++)
            {
                jobData.Execute(i);
            }
            return default;
        }

        public static void Run<T>(this T jobData, int arrayLength) where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++)
            {
                jobData.Execute(i);
            }
        }
    }
}

namespace Unity.Jobs.LowLevel.Unsafe
{
    public static class JobsUtility
    {
        /// <summary>Jobs run on the calling thread when scheduled, so there are no worker threads.</summary>
        public static int JobWorkerCount => 0;
    }
}
