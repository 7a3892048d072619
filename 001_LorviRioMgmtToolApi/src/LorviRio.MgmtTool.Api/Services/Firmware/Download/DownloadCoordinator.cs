/*
 * Tracks firmware downloads with a set of running keys and a completion source that is finished
 * while the set is empty. TryStartDownload registers a key and DownloadCompleted removes it.
 * WithMasterLockAsync holds the master semaphore, waits until the set is empty and then runs its
 * action, so no new download can start while that action runs.
 */
namespace LorviRio.MgmtTool.Api.Services.Firmware.Download
{
    /// <summary>
    /// Lets each firmware file be downloaded once at a time and tells when no download runs
    /// </summary>
    public class DownloadCoordinator : IDownloadCoordinator
    {
        private readonly SemaphoreSlim _masterLock = new(1, 1);
        private readonly HashSet<DownloadKey> _running = [];
        /// <summary>
        /// Starts out completed, so waiting for idle returns at once when no download is
        /// registered.
        /// </summary>
        private TaskCompletionSource _idle = NewIdle(true);

        private static TaskCompletionSource NewIdle(bool isIdle)
        {
            // Continuations run asynchronously, so code awaiting idle does not run inside the lock
            // that completes the source.
            var rs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            if (isIdle)
                rs.SetResult();
            return rs;
        }

        /// <summary>
        /// False if the same file is being downloaded; waits while the master lock is held
        /// </summary>
        public async Task<bool> TryStartDownload(DownloadKey key, CancellationToken ct = default)
        {
            await _masterLock.WaitAsync(ct);
            try
            {
                lock (_running)
                {
                    if (!_running.Add(key))
                        return false;
                    // The first key registered replaces the finished source with a pending one,
                    // and later keys leave it as it is.
                    if (_running.Count == 1)
                        _idle = NewIdle(false);
                    return true;
                }
            }
            finally
            {
                _masterLock.Release();
            }
        }

        public Task DownloadCompleted(DownloadKey key, CancellationToken ct = default)
        {
            lock (_running)
            {
                // Removing an unknown key changes nothing. Only removing the last key completes
                // idle.
                if (_running.Remove(key) && _running.Count == 0)
                    _idle.TrySetResult();
            }
            return Task.CompletedTask;
        }

        public Task WaitForIdleAsync(CancellationToken ct = default)
        {
            lock (_running)
                return _idle.Task.WaitAsync(ct);
        }

        public async Task WithMasterLockAsync(Func<Task> action, CancellationToken ct = default)
        {
            await _masterLock.WaitAsync(ct);
            try
            {
                await WaitForIdleAsync(ct);
                await action();
            }
            finally
            {
                _masterLock.Release();
            }
        }
    }
}
