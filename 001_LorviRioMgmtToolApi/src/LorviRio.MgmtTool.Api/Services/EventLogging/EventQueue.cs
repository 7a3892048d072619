/*
 * Buffers event-log entries in a thread-safe first-in-first-out queue, and every Enqueue sets
 * NewItemTrigger. Several sets before a wait count as one signal, so a woken reader has to call
 * TryDequeue until it returns false.
 */
using System.Collections.Concurrent;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.EventLogging;

/// <summary>
/// Event-log entries waiting to be written by the EventLogService
/// </summary>
public class EventQueue : IEventQueue
{
    private readonly ConcurrentQueue<EventLog> _queue = new();

    public AutoResetEvent NewItemTrigger { get; } = new(false);

    public void Enqueue(EventLog eventLog)
    {
        _queue.Enqueue(eventLog);
        NewItemTrigger.Set();
    }

    public bool TryDequeue(out EventLog? eventLog)
    {
        return _queue.TryDequeue(out eventLog);
    }
}
