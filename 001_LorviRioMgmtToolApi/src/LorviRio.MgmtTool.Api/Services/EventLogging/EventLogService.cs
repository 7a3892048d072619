/*
 * Background loop that drains the event queue into the database and, at most once an hour, deletes
 * entries older than the configured retention. It first recounts with notification flags cleared,
 * then repeatedly writes and waits until the queue signals new items, the service stops or a
 * minute passes. Entries that were saved are added to the EventCounter, and deletions make it
 * recount.
 */
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.EventLogging;

/// <summary>
/// Writes the queued event-log entries to the database and deletes entries older than the retention time
/// </summary>
public class EventLogService : BackgroundService
{
    private const int WAIT_TIMEOUT = 60000;
    private const int MAX_WRITE_ATTEMPTS = 10;
    private static readonly TimeSpan RETENTION_INTERVAL = TimeSpan.FromHours(1);
    private readonly ILogger<EventLogService> _logger;
    private readonly IEventQueue _eventQueue;
    private readonly IEventCounter _eventCounter;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOptionsMonitor<DataRetentionConfig> _retentionConfig;
    /// <summary>
    /// Entries from a failed write, put at the front of the next batch.
    /// </summary>
    private readonly List<EventLog> _pendingItems = new();
    /// <summary>
    /// Consecutive failed writes; reset on success and after the tenth failure.
    /// </summary>
    private int _failedWrites;

    public EventLogService(ILogger<EventLogService> logger, IEventQueue eventQueue, IEventCounter eventCounter,
        IServiceScopeFactory scopeFactory, IOptionsMonitor<DataRetentionConfig> retentionConfig)
    {
        _logger = logger;
        _eventQueue = eventQueue;
        _eventCounter = eventCounter;
        _scopeFactory = scopeFactory;
        _retentionConfig = retentionConfig;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yields so host start-up continues while the initial count runs.
        await Task.Yield();
        await _eventCounter.Update(true);
        // Starts at now, so the first pass of the loop also runs the retention cleanup.
        var nextRetentionRun = DateTime.UtcNow;

        while (!stoppingToken.IsCancellationRequested)
        {
            await WriteQueuedItems();

            if (DateTime.UtcNow >= nextRetentionRun)
            {
                nextRetentionRun = DateTime.UtcNow + RETENTION_INTERVAL;
                await DeleteExpiredItems();
            }

            // WaitAny blocks a thread, so it runs on the thread pool; it returns on a new-item
            // signal, on stop or after 60 s.
            await Task.Run(() => WaitHandle.WaitAny([_eventQueue.NewItemTrigger, stoppingToken.WaitHandle], WAIT_TIMEOUT));
        }

        // write what is left on shutdown
        await WriteQueuedItems();
    }

    private async Task WriteQueuedItems()
    {
        // Pending items from a failed write come first, followed by everything now in the queue.
        var items = new List<EventLog>(_pendingItems);
        _pendingItems.Clear();
        while (_eventQueue.TryDequeue(out var item))
        {
            items.Add(item);
        }
        if (!items.Any())
            return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            unitOfWork.GetRepository<EventLog>().AddRange(items);
            await unitOfWork.SaveChangesAsync();
            _logger.LogDebug("{count} event-log items written", items.Count);
        }
        catch (Exception ex)
        {
            // With MAX_WRITE_ATTEMPTS at 10, a batch is kept after failures 1 to 9 and dropped on
            // the 10th, which also resets the count; items queued in between join the kept batch.
            _logger.LogError(ex, "Writing {count} event-log items failed", items.Count);
            // kept for the next runs, until a write succeeds or they failed too often
            if (++_failedWrites < MAX_WRITE_ATTEMPTS)
                _pendingItems.AddRange(items);
            else
                _failedWrites = 0;
            return;
        }
        _failedWrites = 0;

        // Counted only after the save succeeded, one entry at a time, with each Add publishing a
        // summary.
        foreach (var item in items)
        {
            await _eventCounter.Add(item);
        }
    }

    private async Task DeleteExpiredItems()
    {
        var retentionDays = _retentionConfig.CurrentValue.EventLogRetentionDays;
        // Zero or negative days switch the cleanup off.
        if (retentionDays <= 0)
            return;

        try
        {
            var limit = DateTime.UtcNow.AddDays(-retentionDays);
            using var scope = _scopeFactory.CreateScope();
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            var repo = unitOfWork.GetRepository<EventLog>();
            // The count check avoids a bulk delete and a recount when nothing has expired.
            if (await repo.CountAsync(e => e.ExecutionDate < limit) == 0)
                return;

            await repo.DeleteBulkAsync(e => e.ExecutionDate < limit);
            var count = await unitOfWork.SaveChangesAsync();
            _logger.LogInformation("{count} event-log items older than {days} days deleted", count, retentionDays);
            // Recounted because the deleted entries were not removed from the in-memory counts one
            // by one.
            await _eventCounter.Update();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Deleting expired event-log items failed");
        }
    }
}
