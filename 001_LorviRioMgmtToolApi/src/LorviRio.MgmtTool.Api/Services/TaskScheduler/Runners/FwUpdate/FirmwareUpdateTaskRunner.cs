/*
 * Builds firmware-update payloads for a scheduled task and passes them to the action delegator.
 * GetTaskPayload picks a target version for each device from its available list and keeps only the
 * devices behind it. TriggerActionDelegator sends that array with the task's ForceExecution flag
 * and returns it in the result.
 */
using AutoMapper;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Hubs.DeviceState;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.Firmware.Versioning;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.TaskScheduler.Runners.FwUpdate
{
    /// <summary>
    /// Scheduled firmware update: each device gets the newest firmware version stored here, if it is behind it
    /// </summary>
    public class FirmwareUpdateTaskRunner : TaskRunner
    {
        protected override TaskAction TaskAction { get; set; } = TaskAction.FirmwareUpdate;

        protected override UserAction UserAction { get; set; } = UserAction.UpdateFirmware;

        protected override DeviceTypeCapability RequiredCapability { get; set; } = DeviceTypeCapability.FirmwareUpdate;

        public FirmwareUpdateTaskRunner(
            IServiceScopeFactory scopeFactory,
            IRallaRenCommunicator rallaRenCommunicator,
            IHubContext<WebAppHub, IWebAppHubClient> hubContext,
            IDeviceService deviceService,
            IMapper mapper,
            ILogger<FirmwareUpdateTaskRunner> logger,
            IOptionsMonitor<DeviceManagementConfig> options)
            : base(scopeFactory, rallaRenCommunicator, hubContext, deviceService, mapper, logger, options)
        {
        }

        public override object GetTaskPayload(List<string> deviceIds)
        {
            // The target is the entry flagged CurrentVersion, or else the first entry; a device
            // with a null or empty list drops out. Take firmware 1.2.0 with entries 1.4.0 and
            // 1.3.0, where 1.3.0 is flagged: the target is 1.3.0, and the device is kept only if
            // CompareActuality rates 1.2.0 as Behind. Each kept device becomes its own payload
            // with a one-element DeviceIds.
            return _deviceService.Get(deviceIds, DeviceReadOptions.AllProperties)
                .Select(device => (device, latest: device.AvailableFWVersions?.FirstOrDefault(x => x.CurrentVersion) ?? device.AvailableFWVersions?.FirstOrDefault()))
                .Where(x => x.latest != null && FirmwareVersionComparer.CompareActuality(FirmwareVersion.Parse(x.device.FWVersion), FirmwareVersion.Parse(x.latest.Version)) == VersionActuality.Behind)
                .Select(x => new FirmwareActionPayloadDto
                {
                    DeviceIds = [x.device.DeviceId],
                    FirmwareVersion = new FWVersionDto { Version = x.latest.Version, CurrentVersion = x.latest.CurrentVersion }
                })
                .ToArray();
        }

        protected override async Task<ActionTriggerResult> TriggerActionDelegator(IActionDelegator actionDelegator, List<string> deviceIds)
        {
            // If no device is behind, the payload is an empty array and the delegator is still
            // called.
            object payload = GetTaskPayload(deviceIds);

            ActionTriggerResult result = new()
            {
                Results = await actionDelegator.Run(UserAction, new(Payload: payload), ForceExecution),
                Action = UserAction,
                Payload = payload,
            };

            return result;
        }
    }
}
