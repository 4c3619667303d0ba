using System.Collections.Generic;

namespace UThreadPools
{
    /// <summary>
    /// Queues UThreadTasks on background threads. The first number names the pool: tasks given the
    /// same number share its threads, so checks and copies (1) and rebuilds (100) do not wait behind
    /// each other. The optional second number is how many threads a new pool gets; one otherwise.
    /// </summary>
    public static class UThreadPooling
    {
        private static readonly object poolLock = new object();
        private static readonly Dictionary<int, TaskWorker[]> pools = new Dictionary<int, TaskWorker[]>();

        public static void AddTask(int poolId, UThreadTask task)
        {
            AddTask(poolId, 1, task);
        }

        public static void AddTask(int poolId, int threadCount, UThreadTask task)
        {
            lock (poolLock)
            {
                TaskWorker[] workers;
                if (!pools.TryGetValue(poolId, out workers))
                {
                    workers = new TaskWorker[threadCount];
                    for (int i = 0; i < threadCount; i++)
                    {
                        workers[i] = new TaskWorker();
                    }
                    pools.Add(poolId, workers);
                }

                // The thread with the fewest pending tasks takes the new one.
                TaskWorker worker = workers[0];
                for (int i = 1; i < workers.Length; i++)
                {
                    if (workers[i].PendingCount() < worker.PendingCount())
                    {
                        worker = workers[i];
                    }
                }
                worker.Enqueue(task, poolId);
            }
        }

        public static void CloseAllThreadPools()
        {
            lock (poolLock)
            {
                foreach (TaskWorker[] workers in pools.Values)
                {
                    for (int i = 0; i < workers.Length; i++)
                    {
                        workers[i].Stop();
                    }
                }
                pools.Clear();
            }
        }
    }
}
