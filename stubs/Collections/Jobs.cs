// Stand-in for Unity.Jobs (job interfaces, JobHandle): part of the Unity stand-in, not the real package.
// Jobs run on the spot, single-threaded, indices in order; the returned handle is always complete.
using System;
using Unity.Collections;

namespace Unity.Jobs
{
    public struct JobHandle
    {
        public bool IsCompleted => true;

        public void Complete()
        {
        }

        /// <summary>
        /// Returns default instead of a handle that tracks both inputs, as Unity's does; every
        /// handle in this stub is already complete.
        /// </summary>
        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1) => default;

        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1, JobHandle job2) => default;

        public static JobHandle CombineDependencies(NativeArray<JobHandle> jobs) => default;

        public static void ScheduleBatchedJobs()
        {
        }
    }

    public interface IJob
    {
        void Execute();
    }

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public interface IJobParallelForDefer
    {
        void Execute(int index);
    }

    public interface IJobParallelForBatch
    {
        void Execute(int startIndex, int count);
    }

    public static class IJobExtensions
    {
        /// <summary>
        /// dependsOn is ignored here, whereas Unity starts the job only after that handle
        /// completes.
        /// </summary>
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            jobData.Execute();
            return default;
        }
    }

    public static class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default)
            where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++)
            {
                jobData.Execute(i);
            }
            return default;
        }
    }

    public static class IJobParallelForDeferExtensions
    {
        // The list length is read when the job runs, which here is now.
        public static JobHandle Schedule<T, U>(this T jobData, NativeList<U> list, int innerloopBatchCount, JobHandle dependsOn = default)
            where T : struct, IJobParallelForDefer
            where U : struct
        {
            int length = list.Length;
            for (int i = 0; i < length; i++)
            {
                jobData.Execute(i);
            }
            return default;
        }
    }

    public static class IJobParallelForBatchExtensions
    {
        public static JobHandle ScheduleBatch<T>(this T jobData, int arrayLength, int indicesPerJobCount, JobHandle dependsOn = default)
            where T : struct, IJobParallelForBatch
        {
            int step = indicesPerJobCount > 0 ? indicesPerJobCount : Math.Max(arrayLength, 1);
            for (int start = 0; start < arrayLength; start += step)
            {
                jobData.Execute(start, Math.Min(step, arrayLength - start));
            }
            return default;
        }
    }
}

namespace Unity.Jobs.LowLevel.Unsafe
{
    public static class JobsUtility
    {
        public static int JobWorkerMaximumCount => Math.Max(Environment.ProcessorCount - 1, 1);
    }
}

namespace UnityEngine.Jobs
{
    // Keeps the namespace resolvable for `using UnityEngine.Jobs;`; src uses none of its types.
    internal static class NamespaceAnchor
    {
    }
}
