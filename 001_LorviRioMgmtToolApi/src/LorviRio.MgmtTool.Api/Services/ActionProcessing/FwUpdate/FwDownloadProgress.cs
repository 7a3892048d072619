/*
 * Tracks which byte ranges of one firmware file a device has fetched, for a file of known size. It
 * turns them into a completion percentage. Each added range is merged into a sorted list under a
 * write lock, and the percentage is summed under a read lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LorviRio.MgmtTool.Api.Extensions;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate;

public class FwDownloadProgress
{
    public string SerialNr { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime LastAccess { get; set; }
    public long CurrentByte { get; set; }
    public long TotalBytes { get; set; }

    /// <summary>
    /// -1 means nothing has been reported yet, so even a first 0 % counts as an increase for the
    /// reporter.
    /// </summary>
    public int LastReportedProgress { get; set; } = -1;
    private readonly ReaderWriterLockSlim _lock = new(LockRecursionPolicy.NoRecursion);

    private readonly List<DownloadRange> _downloadedRanges = [];

    /// <summary>
    /// A size of zero or less is rejected, which also keeps the division in GetProgressPercentage
    /// away from zero.
    /// </summary>
    public FwDownloadProgress(long totalSize)
    {
        if (totalSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(totalSize));
        TotalBytes = totalSize;
    }

    /// <summary>
    /// end is an inclusive byte index: for a 1000-byte file the largest allowed end is 999.
    /// </summary>
    public void AddRange(long start, long end)
    {
        if (start < 0 || end >= TotalBytes)
            throw new ArgumentOutOfRangeException();

        _lock.EnterWriteLock();
        try
        {
            var newRange = new DownloadRange(start, end);
            _downloadedRanges.Add(newRange);
            MergeRanges_NoLock();
        }
        finally
        {
            _lock.ExitWriteLock();
        }
    }

    public double GetProgressPercentage()
    {
        _lock.EnterReadLock();
        try
        {
            // The sum runs over the list as it stands after the last merge.
            long downloadedBytes = _downloadedRanges.Sum(r => r.Length);
            return ((double)downloadedBytes / TotalBytes) * 100;
        }
        finally
        {
            _lock.ExitReadLock();
        }
    }

    public IReadOnlyList<DownloadRange> GetDownloadedRanges()
    {
        return _downloadedRanges.AsReadOnly();
    }

    /// <summary>
    /// Merging the ranges
    /// </summary>
    private void MergeRanges_NoLock()
    {
        if (_downloadedRanges.Count <= 1)
            return;

        // Sorting by Start lets one pass compare each range only with the last merged range
        // instead of with all of them.
        var sortedRanges = _downloadedRanges.OrderBy(r => r.Start).ToList();
        var mergedRanges = new List<DownloadRange> { sortedRanges[0] };

        for (int i = 1; i < sortedRanges.Count; i++)
        {
            var lastRange = mergedRanges[^1];
            var currentRange = sortedRanges[i];

            if (lastRange.OverlapsOrAdjacent(currentRange))
            {
                mergedRanges[^1] = lastRange.MergeWith(currentRange);
            }
            else
            {
                mergedRanges.Add(currentRange);
            }
        }

        // The list is replaced in place because the readonly field cannot be reassigned.
        _downloadedRanges.Clear();
        _downloadedRanges.AddRange(mergedRanges);
    }
}
