/*
 * Starts every registered ICronJob when the host starts and cancels each one when it stops.
 */
namespace LorviRio.MgmtTool.Api.Services.Jobs;

/// <summary>
/// Schedules all registered cron jobs on start and cancels them on shutdown
/// </summary>
public class CronJobService : IHostedService
{
    private readonly ILogger<CronJobService> _logger;
    private readonly IEnumerable<ICronJob> _jobs;

    public CronJobService(ILogger<CronJobService> logger, IEnumerable<ICronJob> jobs)
    {
        _logger = logger;
        _jobs = jobs;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var job in _jobs)
        {
            _logger.LogInformation("- Init: scheduling cron job {job}", job.GetType().Name);
            // Schedule may first run a job synchronously (ExecuteOnStartup), so host start waits
            // for that run.
            job.Schedule();
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        foreach (var job in _jobs)
        {
            // Cancel only stops future runs; a run already executing is not awaited.
            job.Cancel();
        }
        return Task.CompletedTask;
    }
}
