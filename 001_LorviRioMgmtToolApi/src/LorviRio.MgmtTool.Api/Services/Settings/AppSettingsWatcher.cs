/*
 * Wires configuration reloads to the services that depend on them. Init pulls the device service,
 * the options monitors and the communication factory from the service provider, then registers
 * change callbacks. A device-management change re-runs DtoHelper.Init with the current
 * feature-pack value and tells the device service to refresh. A proxy change is forwarded to the
 * communication factory. Device-management settings are also applied once straight away, while
 * proxy settings are passed on only when they change later.
 */
using System;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Shared.Interfaces;

namespace LorviRio.MgmtTool.Api.Services.Settings;

public class AppSettingsWatcher : IAppSettingsWatcher
{
    private readonly IServiceProvider _serviceProvider;
    private IDeviceService _deviceService;
    private ICommunicationFactory _communicationFactory;
    private IOptionsMonitor<DeviceManagementConfig> _deviceOptionsMonitor;
    private IOptionsMonitor<FeaturePackConfig> _featurePackOptionsMonitor;
    private IOptionsMonitor<ProxyConfig> _proxyOptionsMonitor;

    public AppSettingsWatcher(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    private void ApplyDeviceManagementConfig(DeviceManagementConfig deviceManagementConfig)
    {
        // apply new config
        DtoHelper.Init(deviceManagementConfig, _featurePackOptionsMonitor.CurrentValue);

        // notify device service to update all logic
        _deviceService.OnSettingsUpdated();
    }

    public void Init()
    {
        _deviceService = _serviceProvider.GetService<IDeviceService>();

        _deviceOptionsMonitor = _serviceProvider.GetService<IOptionsMonitor<DeviceManagementConfig>>();
        // Must be resolved before the first ApplyDeviceManagementConfig call below, because that
        // call reads its CurrentValue.
        _featurePackOptionsMonitor = _serviceProvider.GetService<IOptionsMonitor<FeaturePackConfig>>();
        _deviceOptionsMonitor.OnChange((deviceManagementConfig, _) => ApplyDeviceManagementConfig(deviceManagementConfig));
        // Applies the settings already loaded at startup, since OnChange fires only on later
        // reloads.
        ApplyDeviceManagementConfig(_deviceOptionsMonitor.CurrentValue);

        _communicationFactory = _serviceProvider.GetService<ICommunicationFactory>();
        _proxyOptionsMonitor = _serviceProvider.GetService<IOptionsMonitor<ProxyConfig>>();
        _proxyOptionsMonitor.OnChange((proxyConfig, _) => _communicationFactory.OnSettingsUpdated(proxyConfig));
    }
}
