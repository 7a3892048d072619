using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Hubs.DeviceState;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;

#nullable enable
namespace LorviRio.MgmtTool.Api.Services;

/// <summary>
/// A hosted service that deletes devices which have been offline, not updated and without events
/// for longer than the configured number of days.
/// </summary>
public class DeviceCleanupService(ILogger<DeviceCleanupService> logger, IOptionsMonitor<DeviceManagementConfig> config, IServiceScopeFactory serviceScopeFactory, IDeviceService deviceService) : IHostedService
{
	private DateTime _lastExecuted;
	private int? _lastThreshold;

	private readonly ILogger _logger = logger;
	private readonly IOptionsMonitor<DeviceManagementConfig> _monitor = config;
	private readonly IServiceScopeFactory _serviceScopeFactory = serviceScopeFactory;
	private readonly IDeviceService _deviceService = deviceService;

	public Task StartAsync(CancellationToken cancellationToken)
	{
		_ = Task.Run(async () =>
			{
				while (!cancellationToken.IsCancellationRequested)
				{
					try
					{
						// The delay comes before the work, so the first pass runs five minutes
						// after start. On shutdown the delay throws, the exception is logged, and
						// the loop ends because the token is cancelled.
						await Task.Delay(TimeSpan.FromMinutes(5), cancellationToken);
						DoWork(cancellationToken);
					}
					catch (TaskCanceledException e)
					{
						_logger.LogInformation("Gracefull cancellation due to shutdown. " + e.Message);
					}
					catch (Exception e)
					{
						_logger.LogError(e, "Unexpected exception in device cleanup job.");
					}
				}
			});
		return Task.CompletedTask;
	}

	private void DoWork(CancellationToken cancellationToken)
	{
		// has to be greedy... process execution will be skipped for specific conditions

		var now = DateTime.UtcNow;
		int? thresholdInDays = _monitor.CurrentValue.AutoDeleteThreshold;

		// serve from cache if process has been already executed today with the same config, skip if config is disabled or negative
		if (_lastExecuted.Date == now.Date && _lastThreshold == thresholdInDays || thresholdInDays is null or < 0)
		{
			return;
		}
		// The last-run state is not updated here, so a later tick the same day still runs.
		if (now.Hour == 0 && now.Minute <= 15)  // utc: skip the first quarter hour after midnight
		{
			return;
		}

		try
		{
			// For example, a threshold of 30 keeps any device created, updated or holding an event
			// within the last 30 days.
			DateTime threshDate = DateTime.UtcNow.AddDays(-thresholdInDays!.Value);

			using var scope = _serviceScopeFactory.CreateScope();
			var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
			List<string> offlineCandidates = _deviceService.GetAll(DeviceReadOptions.ReadOnly).Where(x => x.CurrentStates.ConnectionState is ConnectionState.OFFLINE && x.CreatedAt < threshDate && (x.UpdatedAt is null || x.UpdatedAt < threshDate)).Select(x => x.SerialNumber).ToList()!;

			// check whether some events have been recorded so that we can abort before the potentially very long loop in reflection code
			IGenericRepository<EventLogDevice> repo = unitOfWork.GetRepository<EventLogDevice>();
			IEnumerable<EventLogDevice> eventLogDevices = repo
				.FindAll(
					match: x => offlineCandidates.Contains(x.SerialNumber) && x.EventLog.ExecutionDate >= threshDate,
					disableChangeTracking: true,
					include: t => t.Include(x => x.EventLog)
				);
			// These are the candidates that do have events since threshDate. They are subtracted
			// next.
			List<string> noEvents = eventLogDevices.Select(x => x.SerialNumber).Distinct().ToList();
			string[] finalCandidates = offlineCandidates.Except(noEvents).ToArray();

			// delete insignificant devices
			_logger.LogInformation("From {offlineCount} offline devices, remove {deleteCount} devices as not online since {threshDate}", offlineCandidates.Count, finalCandidates.Length, threshDate);
			if (finalCandidates.Any())	// else database error
			{
				_deviceService.RemoveDevices(finalCandidates, true);
			}
		}
		finally
		{
			// This is in finally, so a run that throws still counts as done for today and is not
			// retried until the date or the threshold changes.
			_lastExecuted = DateTime.UtcNow;
			_lastThreshold = thresholdInDays;
		}
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		// nothing to do for now
		return Task.CompletedTask;
	}
}
