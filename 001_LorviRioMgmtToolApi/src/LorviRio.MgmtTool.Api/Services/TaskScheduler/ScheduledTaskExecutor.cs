/*
 * Starts the scheduled tasks once at host start and stops their runners at shutdown.
 */
using LorviRio.MgmtTool.Api.Interfaces;

namespace LorviRio.MgmtTool.Api.Services.TaskScheduler;

/// <summary>
/// Loads the scheduled tasks into the <see cref="ITaskPlanner"/> at start-up and stops their runners at shutdown.
/// </summary>
public class ScheduledTaskExecutor : BackgroundService
{
    private readonly ITaskPlanner _taskPlanner;
    private readonly ILogger<ScheduledTaskExecutor> _logger;

    public ScheduledTaskExecutor(ITaskPlanner taskPlanner, ILogger<ScheduledTaskExecutor> logger)
    {
        _taskPlanner = taskPlanner;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Init loads every task with its runner unscheduled, and Start then schedules them, so
            // the order matters. A failure is only logged, and the host keeps running.
            await _taskPlanner.Init();
            _taskPlanner.Start();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start the scheduled tasks");
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Runners are stopped before the base class cancels ExecuteAsync.
        _taskPlanner.Stop();
        await base.StopAsync(cancellationToken);
    }
}
