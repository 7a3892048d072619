/*
 * Turns a device connected to the management hub, whose registration grants access, into a managed
 * device. It checks the socket and the permission, marks the connection Onboarding, and reads
 * firmware, model, IP and name over the hub connection into the flat device record. It then marks
 * the connection Onboarded or Pending. After success it updates the device's CB states within the
 * communication timeout and reports the device as changed with the Onboarded code. A new device
 * gets a meta for its registration's tenant, a known one keeps its meta, and any exception leaves
 * the connection Pending and returns false.
 */
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.Onboarding;

/// <summary>
/// Adds a device that logged in to the management hub, with granted access, to the managed devices
/// </summary>
public class OnboardingService : MtBaseService, IOnboardingService
{
  private readonly IWebSocketConnectionManager _connectionManager;
  private readonly IDeviceRegistrationManager _registrationManager;
  private readonly IDeviceService _deviceService;
  private readonly IDeviceTypeService _deviceTypeService;
  private readonly IDeviceStateService _deviceStateService;
  private readonly IServiceScopeFactory _scopeFactory;
  private readonly Commands _cmds;
  private readonly IOptionsMonitor<DeviceManagementConfig> _config;

  public OnboardingService(ILogger<OnboardingService> logger, IWebSocketConnectionManager connectionManager,
    IDeviceRegistrationManager registrationManager, IDeviceService deviceService, IDeviceTypeService deviceTypeService,
    IServiceScopeFactory scopeFactory, Commands cmds, IOptionsMonitor<DeviceManagementConfig> config, IDeviceStateService deviceStateService) : base(logger)
  {
    _connectionManager = connectionManager;
    _registrationManager = registrationManager;
    _deviceService = deviceService;
    _deviceTypeService = deviceTypeService;
    _scopeFactory = scopeFactory;
    _cmds = cmds;
    _config = config;
    _deviceStateService = deviceStateService;
  }

  public async Task<bool> EnsureDeviceOnboarded(string serialNumber, string macAddress)
  {
    // Without a hub connection nothing is changed and no onboarding state is set.
    if (!_connectionManager.TryGetSocketId(serialNumber, out var socketId))
    {
      _logger.LogWarning("/S={serial} Cannot onboard, device is not connected to the management hub", serialNumber);
      return false;
    }

    var registration = _registrationManager.GetRegistrationInfo(macAddress);
    // A missing registration fails here as well, because its permission reads as null.
    if (registration?.AccessPermission != DeviceAccessPermission.Granted)
    {
      _logger.LogWarning("/S={serial} Cannot onboard, access is not granted ({permission})", serialNumber, registration?.AccessPermission);
      return false;
    }

    // The connection is marked before the device is read, so during the reads it shows as
    // Onboarding.
    _connectionManager.UpdateOnboardingState(socketId, OnboardingState.Onboarding);
    try
    {
      // a device the program knows keeps its meta; what it is, its version and name are read at each login
      var onboarded = await ReadDevice(serialNumber, _deviceService.GetUnfiltered(serialNumber, DeviceReadOptions.Flat) == null ? registration : null);

      // Pending is used both for a failed read and for the exception path below, and leaves the
      // device ready for another attempt.
      _connectionManager.UpdateOnboardingState(socketId, onboarded ? OnboardingState.Onboarded : OnboardingState.Pending);
      if (onboarded)
      {
        _logger.LogInformation("/S={serial}/SC={socketId} Device onboarded", serialNumber, socketId);
        // its states, read and evaluated as the discovery poll does for a device it found (e.g. back from a restart)
        using (var cts = new CancellationTokenSource(_config.CurrentValue.CommunicationTimeout))
          await _deviceStateService.UpdateCBDeviceStates(cts.Token, _deviceService.GetUnfiltered(serialNumber));
        // The device is read again after the state update, so the change report carries the
        // updated states.
        var device = _deviceService.GetUnfiltered(serialNumber);
        var changedList = new Dictionary<string, DeviceChangedModel>
        {
          { serialNumber, new DeviceChangedModel(DeviceMutationCode.Onboarded, device) }
        };
        // connected over the hub (the periodic state update leaves out devices connected to the hub)
        _deviceService.UpdateStates([device], changedList);
        _deviceService.ReportNextSubjects(changedList);
      }
      return onboarded;
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "/S={serial}/SC={socketId} Onboarding failed", serialNumber, socketId);
      // An exception from the state update or the reports also ends in Pending, even though the
      // device record was already written.
      _connectionManager.UpdateOnboardingState(socketId, OnboardingState.Pending);
      return false;
    }
  }

  /// <param name="registration">The registration of a device to add, null for a device the program knows</param>
  private async Task<bool> ReadDevice(string serialNumber, DeviceRegistrationInfo registration)
  {
    // read what the device is, over its hub connection
    var hubDevice = new Device
    {
      SerialNumber = serialNumber,
      DeviceType = new DeviceType { RallaRenVersion = RallaRenVersion.V2 }
    };

    using var cts = new CancellationTokenSource(_config.CurrentValue.CommunicationTimeout);
    // The device is not yet in the database, so a temporary device with only its serial number and
    // protocol V2 is used to address it over the hub.
    var versionResult = await _cmds.GetCBFirmwareVersion(cts.Token, hubDevice);
    // Only the Cynap part of the version reply is used, and its model selects the device type.
    var version = versionResult.Value?.Cynap;
    if (versionResult.CommResult != CommResults.OK || version == null)
    {
      _logger.LogWarning("/S={serial} Cannot read firmware version and model ({result})", serialNumber, versionResult.CommResult);
      return false;
    }

    var deviceType = _deviceTypeService.GetDeviceTypeForDiscovery(version.Model, true);
    if (deviceType == null)
    {
      _logger.LogWarning("/S={serial} Unknown model <{model}>", serialNumber, version.Model);
      return false;
    }

    // IP and name are optional. A failed read keeps the stored value, as the update below shows.
    var ipResult = await _cmds.GetCBIpAddress(cts.Token, hubDevice);
    var nameResult = await _cmds.GetCBBoxname(cts.Token, hubDevice);

    using var scope = _scopeFactory.CreateScope();
    // the tags stay those the registration gave the device's meta (the registration info in memory holds none)
    var deviceMeta = registration == null ? null : scope.ServiceProvider.GetRequiredService<IDeviceMetaService>()
      .GetOrCreateMetaData(serialNumber, registration.TenantId, null, true);

    await _deviceService.UpdateFlatDeviceAsync(serialNumber, d =>
    {
      d.SerialNumber = serialNumber;
      if (deviceMeta != null)
        d.DeviceMeta = deviceMeta;
      d.DeviceType = deviceType;
      d.DeviceTypeId = deviceType.Id;
      d.FWVersion = version.Version;
      d.BuildNumber = version.Buildnumber;
      d.IsRaucSupported = version.Rauc_supported;
      // On failure the current address and description are kept, so an earlier value is not
      // cleared.
      d.Address = ipResult.CommResult == CommResults.OK ? ipResult.Value?.ToString() : d.Address;
      d.Description = nameResult.CommResult == CommResults.OK ? nameResult.Value : d.Description;
      // The flag marks the device as connected over the hub.
      d.IsMgmtHubDevice = true;
    });

    // Success means the flat device record now exists. The update's own result is not inspected.
    return _deviceService.GetUnfiltered(serialNumber, DeviceReadOptions.Flat) != null;
  }
}
