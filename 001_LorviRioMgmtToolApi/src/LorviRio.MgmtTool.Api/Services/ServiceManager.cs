/*
 * Hosted service that brings the API's services up at startup and then drives periodic work. The
 * constructor initializes the communicator, the change broker and the static info retrievers, and
 * records three services to trigger. StartAsync awaits Init, which initializes the cache and the
 * dependent services in a fixed order. It then starts a background loop that calls Trigger on each
 * recorded service every PollCycleSeconds until the start token is cancelled. StopAsync only logs,
 * and Dispose disposes the device service.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate;
using LorviRio.MgmtTool.Api.Services.DeviceHub.Onboarding;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services;

public class ServiceManager : MtBaseService, IHostedService, IDisposable
{
    private readonly IDeviceService _deviceService;
    private readonly IFWFileService _fwFileService;
    private readonly ISettingsFileService _settingsFileService;
    private readonly ILifetimeService _lifetimeService;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly IDeviceRegistrationManager _deviceRegistrationManager;
    private readonly ISharedCache _sharedCache;
    private readonly IAppSettingsWatcher _appSettingsWatcher;
    private readonly IDeviceTypeService _deviceTypeService;
    private readonly ILogfileService _logfileService;
    private readonly IFwDownloadReporter _fwDownloadReporter;

    /// <summary>
    /// Services called on each poll cycle, in insertion order: firmware files, update, then
    /// lifetime.
    /// </summary>
    readonly List<ITriggeredService> _services2trigger = new List<ITriggeredService>();

    public ServiceManager(ILogger<ServiceManager> logger,
                          IDeviceService deviceService,
                          IDeviceChangeBroker deviceChangeBroker,
                          IFWFileService fwFileService,
                          ISettingsFileService settingsFileService,
                          IEnumerable<IStaticInfoRetriever> staticInfoRetrievers,
                          IUpdateService updateService,
                          ILifetimeService lifetimeService,
                          IServiceScopeFactory serviceScopeFactory,
                          IRallaRenCommunicator rallaRenCommunicator,
                          ISharedCache sharedCache,
                          IAppSettingsWatcher appSettingsWatcher,
                          IDeviceTypeService deviceTypeService,
                          ILogfileService logfileService,
                          IFwDownloadReporter fwDownloadReporter) : base(logger)
    {
        _deviceService = deviceService;
        _sharedCache = sharedCache;
        _fwFileService = fwFileService;
        _settingsFileService = settingsFileService;
        _lifetimeService = lifetimeService;
        _serviceScopeFactory = serviceScopeFactory;
        _appSettingsWatcher = appSettingsWatcher;
        _deviceTypeService = deviceTypeService;
        _logfileService = logfileService;
        _fwDownloadReporter = fwDownloadReporter;
        // The registration manager is resolved only when the management hub is enabled. Otherwise
        // the field stays null.
        if (GetConfigSnapshot().ManagementHub.Enabled)
        {
            var scope = serviceScopeFactory.CreateScope();
            _deviceRegistrationManager = scope.ServiceProvider.GetRequiredService<IDeviceRegistrationManager>();
        }

        rallaRenCommunicator.Init(deviceService);
        deviceChangeBroker.Init();
        foreach (IStaticInfoRetriever staticInfoRetriever in staticInfoRetrievers)
        {
            staticInfoRetriever.Init();
        }

        _services2trigger.Add(fwFileService);
        _services2trigger.Add(updateService);
        _services2trigger.Add(lifetimeService);
    }

    /// <summary>
    /// IOptionsSnapshot is scoped, so each call creates a scope and reads the configuration as it
    /// is at that moment.
    /// </summary>
    private DeviceManagementConfig GetConfigSnapshot()
    {
        using IServiceScope scope = _serviceScopeFactory.CreateScope();
        return scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<DeviceManagementConfig>>().Value;
    }

    private async Task Init()
    {
        try
        {
            // The cache is filled first because DeviceTypeService.Init reads device types from it
            // straight away.
            _sharedCache.InitCache();
            _deviceTypeService.Init();
            _appSettingsWatcher.Init();
            _deviceService.Init();
            _fwFileService.Init();
            _settingsFileService.Init();
            _fwDownloadReporter.Init();
            // The log file service receives the lifetime token, which LifetimeService.Stop cancels
            // at shutdown.
            _logfileService.Init(_lifetimeService.CancellationToken);

            if (GetConfigSnapshot().ManagementHub.Enabled)
            {
                await _deviceRegistrationManager.InitAsync();
            }

            _logger.LogInformation("- Init finished. Startup may continue ...");
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed. The services after the failing one are not
            // initialized, but StartAsync still goes on and starts the poll loop.
            _logger.LogError(ex, "Cannot read devices after startup");
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await Init();

        _logger.LogInformation($"HostedService ({nameof(ServiceManager)}) is starting with poll-cylce {GetConfigSnapshot().PollCycleSeconds}sec");
        // The loop runs fire-and-forget so that StartAsync can return. Cancelling the start token
        // ends the loop, and the Task.Delay cancellation surfaces only inside the discarded task.
        _ = Task.Run(async () =>
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                TriggerOtherServices();
                // The interval is read on each pass, so a changed PollCycleSeconds applies from
                // the next cycle. For example, 30 gives a 30000 ms delay.
                await Task.Delay(GetConfigSnapshot().PollCycleSeconds * 1000, cancellationToken);
            }
        });
    }

    private void TriggerOtherServices()
    {
        foreach (ITriggeredService service in _services2trigger)
        {
            // Each service is isolated: if one throws, the error is logged and the rest are still
            // triggered.
            try
            {
                service.Trigger();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error when triggering <{service}>");
            }
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation($"HostedService ({nameof(ServiceManager)}) Timed Background Service is stopping");
        // Nothing is awaited here, because the poll loop stops only through the token passed to
        // StartAsync.
        return Task.CompletedTask;
    }

    public void Dispose() => _deviceService.Dispose();
}
