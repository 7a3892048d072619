/*
 * Runs the scheduled settings-backup task by binding the task action, the user action and the
 * required device capability to SettingsBackup. Which device states allow a backup is decided by
 * the inherited TaskRunner, since IsActionAllowed is not overridden. TriggerActionDelegator builds
 * a payload once from the device ids and hands it to the action delegator with ForceExecution. It
 * returns the results together with the action and that same payload.
 */
using AutoMapper;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Hubs.DeviceState;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.TaskScheduler.Runners
{
    public class SettingsBackupTaskRunner : TaskRunner
    {
        protected override Dal.Enums.TaskAction TaskAction { get; set; } = Dal.Enums.TaskAction.SettingsBackup;

        protected override UserAction UserAction { get; set; } = UserAction.SettingsBackup;

        protected override DeviceTypeCapability RequiredCapability { get; set; } = DeviceTypeCapability.SettingsBackup;

        public SettingsBackupTaskRunner(
            IServiceScopeFactory scopeFactory,
            IRallaRenCommunicator rallaRenCommunicator,
            IHubContext<WebAppHub, IWebAppHubClient> hubContext,
            IDeviceService deviceService,
            IMapper mapper,
            ILogger<SettingsBackupTaskRunner> logger,
            IOptionsMonitor<DeviceManagementConfig> options)
            : base(scopeFactory, rallaRenCommunicator, hubContext, deviceService, mapper, logger, options)
        {
        }

        protected override async Task<ActionTriggerResult> TriggerActionDelegator(IActionDelegator actionDelegator, List<string> deviceIds)
        {
            // Built once so the result records the very payload instance given to the delegator.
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
