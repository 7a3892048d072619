/*
 * Hosts the health reporter's loop for the life of the application. ExecuteAsync awaits Start
 * until the stopping token is cancelled and logs the resulting OperationCanceledException as a
 * normal stop; any other exception leaves ExecuteAsync.
 */
namespace LorviRio.MgmtTool.Api.Services.HealthCheckMonitor
{
    /// <summary>
    /// Runs the device health reporting in the background
    /// </summary>
    public class HealthCheckService : BackgroundService
    {
        private readonly ILogger<HealthCheckService> _logger;
        private readonly IDeviceHealthReporter _healthReporter;

        public HealthCheckService(ILogger<HealthCheckService> logger, IDeviceHealthReporter healthReporter)
        {
            _logger = logger;
            _healthReporter = healthReporter;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation($"HostedService ({nameof(HealthCheckService)}) is starting");
            try
            {
                // Returns only by throwing, because the TaskCanceledException from Task.Delay
                // derives from OperationCanceledException and is caught below.
                await _healthReporter.Start(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation($"HostedService ({nameof(HealthCheckService)}) is stopping");
            }
        }
    }
}
