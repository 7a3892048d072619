/*
 * Background loop that, every poll cycle while the management hub is enabled, loads the device
 * registrations not yet flagged as notified. It groups them by tenant and sends one change event
 * to the web-app clients with access to each tenant. Registrations are flagged only for tenants
 * that had clients, and all flags are saved in one call at the end, so the rest are retried in a
 * later cycle.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Hubs.DeviceState;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Const;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.Onboarding;

/// <summary>
/// Tells the web-ui clients (over the web-app hub) about device registrations they have not been notified of yet,
/// e.g. unknown devices that called in and wait for access.
/// </summary>
public class OnboardingNotifier : BackgroundService
{
  private readonly ILogger<OnboardingNotifier> _logger;
  private readonly IServiceScopeFactory _scopeFactory;
  private readonly IHubContext<WebAppHub, IWebAppHubClient> _hubContext;
  private readonly IOptionsMonitor<DeviceManagementConfig> _config;

  public OnboardingNotifier(ILogger<OnboardingNotifier> logger, IServiceScopeFactory scopeFactory,
    IHubContext<WebAppHub, IWebAppHubClient> hubContext, IOptionsMonitor<DeviceManagementConfig> config)
  {
    _logger = logger;
    _scopeFactory = scopeFactory;
    _hubContext = hubContext;
    _config = config;
  }

  protected override async Task ExecuteAsync(CancellationToken stoppingToken)
  {
    while (!stoppingToken.IsCancellationRequested)
    {
      try
      {
        // The delay comes first, so the first check runs one cycle after start. The poll cycle and
        // the enabled flag are re-read on every pass.
        await Task.Delay(TimeSpan.FromSeconds(_config.CurrentValue.PollCycleSeconds), stoppingToken);
        if (_config.CurrentValue.ManagementHub.Enabled)
          await NotifyPendingRegistrations();
      }
      catch (OperationCanceledException)
      {
      }
      catch (Exception ex)
      {
        // Any other error is logged and the loop continues with the next cycle.
        _logger.LogError(ex, "Notifying about device registrations failed");
      }
    }
  }

  private async Task NotifyPendingRegistrations()
  {
    using var scope = _scopeFactory.CreateScope();
    var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
    var repo = unitOfWork.GetRepository<DeviceRegistration>();
    var pending = repo.FindAll(x => !x.OnboardingNotificationSent, false, t => t.Include(x => x.DeviceMeta)).ToList();

    var notified = false;
    // A registration without meta is counted under the unassigned tenant.
    foreach (var byTenant in pending.GroupBy(x => x.DeviceMeta?.TenantId ?? TenantConst.UNASSIGNED_TENANT_ID))
    {
      var clients = WebAppHub.GetClientsWithTenantAccess(byTenant.Key);
      // With no client to tell, the registrations stay unflagged and are picked up again in the
      // next cycle.
      if (!clients.Any())
        continue;

      _logger.LogInformation("Notify <{count}> clients about <{registrations}> device registrations of tenant {tenantId}",
        clients.Count, byTenant.Count(), byTenant.Key);
      // The same summary event, with highlight, notification and reload set, is sent once per
      // tenant whatever the number of registrations.
      await _hubContext.Clients.Clients(clients).OnDeviceRegistrationChanged(new DeviceRegistrationSummaryDto
      {
        HighlightMenuItem = true,
        DisplayNotification = true,
        ReloadListData = true
      });

      foreach (var registration in byTenant)
        registration.OnboardingNotificationSent = true;
      notified = true;
    }

    // The save happens only when at least one tenant was notified, and it covers every flag set in
    // this pass.
    if (notified)
      await unitOfWork.WithChangedEvent(false).SaveChangesAsync();
  }
}
