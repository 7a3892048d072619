/*
 * Declares a queue of cancellable work items: producers enqueue a delegate that takes a
 * CancellationToken, and a consumer awaits DequeueAsync to take the next one.
 */
namespace LorviRio.MgmtTool.Api.Services.DeviceHub.TaskQueue;

public interface IBackgroundTaskQueue
{
    ValueTask QueueBackgroundWorkItemAsync(Func<CancellationToken, ValueTask> workItem);
    ValueTask<Func<CancellationToken, ValueTask>> DequeueAsync(
        CancellationToken cancellationToken);
}
