/*
 * Runs the check loop. Each pass resolves the enabled ISystemCheck services in a fresh scope,
 * turns their results into one SystemCheckDto and hands it to the data provider. It then sleeps
 * until the interval passes, a manual trigger arrives or the host stops.
 */
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Services.SystemCheck.Checks;
using LorviRio.MgmtTool.Api.Services.SystemCheck.Checks.General;

namespace LorviRio.MgmtTool.Api.Services.SystemCheck;

/// <summary>
/// Runs the enabled system-checks on start, every hour and when triggered
/// </summary>
public class SystemCheckService : BackgroundService
{
    /// <summary>
    /// The value is in milliseconds: 3600000 ms is one hour between runs that no one triggered.
    /// </summary>
    private const int CHECK_INTERVAL = 3600000;
    private readonly ILogger<SystemCheckService> _logger;
    private readonly ISystemCheckDataProvider _dataProvider;
    private readonly IServiceScopeFactory _scopeFactory;

    public SystemCheckService(ILogger<SystemCheckService> logger, ISystemCheckDataProvider dataProvider, IServiceScopeFactory scopeFactory)
    {
        _logger = logger;
        _dataProvider = dataProvider;
        _scopeFactory = scopeFactory;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // This lets the host finish starting before the first checks run, because ExecuteAsync
        // otherwise runs synchronously up to its first real await.
        await Task.Yield();
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunChecks();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "System-check failed");
            }

            // WaitAny blocks a thread, so it runs on the thread pool. It returns on the trigger,
            // on stop, or after the interval, and the loop condition then decides whether to run
            // again.
            await Task.Run(() => WaitHandle.WaitAny([_dataProvider.ManualTrigger, stoppingToken.WaitHandle], CHECK_INTERVAL));
        }
    }

    private async Task RunChecks()
    {
        using var scope = _scopeFactory.CreateScope();
        var items = new List<SystemCheckItemDto>();
        foreach (var check in scope.ServiceProvider.GetServices<ISystemCheck>().Where(c => c.Enabled))
        {
            SystemCheckResult result;
            try
            {
                result = await check.Run();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "System-check {title} failed", check.Title);
                // A check that throws becomes a failed item carrying the exception message, so the
                // remaining checks still run.
                result = SystemCheckResult.Failed(ex.Message);
            }

            if (!result.Success)
                _logger.LogWarning("System-check {title}: {message}", check.Title, result.Message);

            items.Add(new SystemCheckItemDto
            {
                Title = check.Title,
                Description = check.Description,
                Success = result.Success,
                Message = result.Message,
                Action = check.Action,
                ActionTooltip = check.ActionTooltip
            });
        }

        // Overall success needs every item to succeed; with no enabled checks, All returns true.
        await _dataProvider.Update(new SystemCheckDto
        {
            ExecutionTime = DateTime.UtcNow,
            Success = items.All(i => i.Success),
            Items = items.ToArray()
        });
    }
}
