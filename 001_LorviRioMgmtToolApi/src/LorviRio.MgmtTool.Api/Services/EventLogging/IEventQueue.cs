/*
 * Declares an EventLog queue with enqueue, try-dequeue, and an AutoResetEvent that a consumer can
 * wait on.
 */
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.EventLogging;

public interface IEventQueue
{
    AutoResetEvent NewItemTrigger { get; }
    void Enqueue(EventLog eventLog);
    bool TryDequeue(out EventLog? eventLog);
}
