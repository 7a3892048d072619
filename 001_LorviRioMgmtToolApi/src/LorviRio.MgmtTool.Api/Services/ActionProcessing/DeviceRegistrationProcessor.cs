/*
 * Applies a bulk registration from the action payload and, for full access, onboards the affected
 * devices. Registrations are updated first, and the entries they return drive onboarding. Each
 * serial number is onboarded only when the permission is Full and the WebSocket connection manager
 * allows it. The whole batch yields one result with an empty device id: true if every step
 * completed, false if anything threw.
 */
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.DeviceHub.Onboarding;
using LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing;

public class DeviceRegistrationProcessor : ActionProcessorBase, IDeviceRegistrationProcessor
{
    private readonly IDeviceRegistrationManager _deviceRegistrationManager;
    private readonly IOnboardingService _onboardingService;
    private readonly IWebSocketConnectionManager _connectionManager;

    public DeviceRegistrationProcessor(ILogger<DeviceRegistrationProcessor> logger, IDeviceService deviceService, Commands cmds, IOptions<DeviceManagementConfig> options, IDeviceRegistrationManager deviceRegistrationManager, IOnboardingService onboardingService, IWebSocketConnectionManager connectionManager) : base(logger, deviceService, cmds, options)
    {
        _deviceRegistrationManager = deviceRegistrationManager;
        _onboardingService = onboardingService;
        _connectionManager = connectionManager;
    }

    protected async override Task<List<ProcessorResult>> Start()
    {
        var results = new List<ProcessorResult>();
        var payload = GetPayload<BulkRegistrationActionPayloadDto>();

        try
        {
            _logger.LogInformation("Ensure DeviceOnboarding into {permission} for {serials} ...", payload.AccessPermission, string.Join(",", payload.DeviceIds));

            var regResult = await _deviceRegistrationManager.UpdateRegistrations(payload);

            // None skips the loop. Any value other than Full still iterates but onboards nothing,
            // because the inner check requires Full.
            if (payload.AccessPermission != DeviceAccessPermission.None)
            {
                foreach (var reg in regResult)
                {
                    if (payload.AccessPermission == DeviceAccessPermission.Full
                        && _connectionManager.CanOnboardDevice(reg.SerialNumber))
                    {
                        // Devices are onboarded one after another; an exception here ends the
                        // loop, so later devices are not onboarded.
                        await _onboardingService.EnsureDeviceOnboarded(reg.SerialNumber, reg.MacAddress);
                    }
                }
            }

            results.Add(new ProcessorResult(string.Empty, true));
        }
        catch (Exception)
        {
            // The exception is caught without logging, so the caller sees only a single false
            // result with no device id or error detail.
            results.Add(new ProcessorResult(string.Empty, false));
        }

        return results;
    }
}
