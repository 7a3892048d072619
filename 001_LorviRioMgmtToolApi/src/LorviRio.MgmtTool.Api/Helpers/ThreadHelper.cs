/*
 * Formats a one-line snapshot of the .NET thread pool for logs.
 */
using System.Threading;

namespace LorviRio.MgmtTool.Api.Helpers
{
    public class ThreadHelper
    {
        /// <summary>
        /// Usage of the thread pool (worker and IO completion threads) as log text
        /// </summary>
        public string GetThreadPoolStatistics()
        {
            ThreadPool.GetAvailableThreads(out var availWorker, out var availIo);
            ThreadPool.GetMinThreads(out var minWorker, out var minIo);
            ThreadPool.GetMaxThreads(out var maxWorker, out var maxIo);

            // Busy equals max minus available: with 32767 max and 32760 available worker threads,
            // 7 are busy. The values are read one after another, so they may not match each other
            // exactly.
            return $"ThreadPool(Threads: {ThreadPool.ThreadCount}, Pending: {ThreadPool.PendingWorkItemCount}, Completed: {ThreadPool.CompletedWorkItemCount}, " +
                $"Worker busy/min/max: {maxWorker - availWorker}/{minWorker}/{maxWorker}, IO busy/min/max: {maxIo - availIo}/{minIo}/{maxIo})";
        }
    }
}
