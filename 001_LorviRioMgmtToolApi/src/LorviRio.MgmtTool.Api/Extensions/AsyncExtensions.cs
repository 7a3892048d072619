namespace LorviRio.MgmtTool.Api.Extensions
{
    public static class AsyncExtensions
    {
        /// <summary>
        /// Waits for the handle without blocking a thread.
        /// Returns false when the cancellation token is cancelled first.
        /// </summary>
        public static Task<bool> WaitOneAsync(this WaitHandle handle, CancellationToken cancellationToken)
        {
            return handle.WaitOneAsync(Timeout.Infinite, cancellationToken);
        }

        /// <summary>
        /// Waits for the handle without blocking a thread.
        /// Returns false when the timeout expires or the cancellation token is cancelled first.
        /// </summary>
        public static async Task<bool> WaitOneAsync(this WaitHandle handle, int millisecondsTimeout, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var registration = ThreadPool.RegisterWaitForSingleObject(handle, (_, timedOut) =>
            {
                // a signal taken after the caller gave up is given back
                if (!tcs.TrySetResult(!timedOut) && !timedOut && handle is EventWaitHandle eventWaitHandle)
                    eventWaitHandle.Set();
            }, null, millisecondsTimeout, true);

            using (cancellationToken.Register(() => tcs.TrySetResult(false)))
            {
                try
                {
                    return await tcs.Task;
                }
                finally
                {
                    registration.Unregister(null);
                }
            }
        }

        /// <summary>
        /// The task, or an <see cref="OperationCanceledException"/> when the cancellation token is cancelled first
        /// </summary>
        public static Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            return task.WaitAsync(cancellationToken);
        }
    }
}
