// Stand-in for Unity's packages Mathematics, Collections, Jobs and Burst (not Unity's code): the members the scripts
// call, computing for real. A parallel job runs its Execute for every index on the thread pool.
using System;
using System.Threading.Tasks;

namespace Unity.Mathematics
{
    public struct float2
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }
        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
        public static float2 operator *(float2 a, float2 b) => new float2(a.x * b.x, a.y * b.y);
    }

    public struct int2
    {
        public int x, y;
        public int2(int x, int y) { this.x = x; this.y = y; }
    }

    public static class math
    {
        public static float round(float x) => (float)Math.Round(x, MidpointRounding.ToEven);
        public static float floor(float x) => (float)Math.Floor(x);
        public static float2 lerp(float2 a, float2 b, float2 t) => a + t * (b - a);
        public static float distance(float2 a, float2 b)
        {
            float dx = b.x - a.x, dy = b.y - a.y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    [AttributeUsage(AttributeTargets.Field)] public sealed class ReadOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class WriteOnlyAttribute : Attribute { }

    // A struct over one shared array, so that copies of a job write to the same memory as Unity's do.
    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] items;
        /// <summary>
        /// The allocator and options are ignored, so the array always starts zeroed. This is unlike
        /// Unity, where UninitializedMemory leaves the contents unset.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) { items = new T[length]; }
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void CopyTo(T[] array) => Array.Copy(items, array, items.Length);
        public void Dispose() { items = null; }
    }
}

namespace Unity.Jobs
{
    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public struct JobHandle
    {
        public void Complete() { }
    }

    public static class IJobParallelForExtensions
    {
        // Runs the job at once (Complete has nothing left to wait for).
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount) where T : struct, IJobParallelFor
        {
            Parallel.For(0, arrayLength, i => jobData.Execute(i));
            return new JobHandle();
        }
    }
}

namespace Unity.Burst.CompilerServices { internal static class BurstNamespace { } }
namespace UnityEngine.Pool { internal static class PoolNamespace { } }
