/*
 * Applies a stored settings template to the devices of a scheduled run. The template id comes from
 * the task's JSON payload and the device list from the run. The combined payload goes to the
 * action delegator together with the task's ForceExecution flag.
 */
using AutoMapper;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using LorviRio.MgmtTool.Api.Hubs.DeviceState;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;
using LorviRio.MgmtTool.Api.Services.TaskScheduler.Payload;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.TaskScheduler.Runners;

public class UploadSettingsTemplateRunner : TaskRunner
{
    protected override TaskAction TaskAction { get; set; } = TaskAction.UploadSettingsTemplate;

    protected override UserAction UserAction { get; set; } = UserAction.UploadSettingsTemplate;

    protected override DeviceTypeCapability RequiredCapability { get; set; } = DeviceTypeCapability.SettingsTemplateUpload;

    public UploadSettingsTemplateRunner(
        IServiceScopeFactory scopeFactory,
        IRallaRenCommunicator rallaRenCommunicator,
        IHubContext<WebAppHub, IWebAppHubClient> hubContext,
        IDeviceService deviceService,
        IMapper mapper,
        ILogger<UploadSettingsTemplateRunner> logger,
        IOptionsMonitor<DeviceManagementConfig> options)
        : base(scopeFactory, rallaRenCommunicator, hubContext, deviceService, mapper, logger, options)
    {
    }

    /// <summary>
    /// The template to apply is stored in the task's payload
    /// </summary>
    public override object GetTaskPayload(List<string> deviceIds)
    {
        // Payload is the task's stored JSON string. It is parsed again on every call, so each run
        // gets its own payload object.
        var payload = JsonConvert.DeserializeObject<UploadSettingsTemplatePayload>(Payload);
        // Any device ids saved in the JSON are replaced by the ids this run was given.
        payload.DeviceIds = deviceIds;
        return payload;
    }

    protected override async Task<ActionTriggerResult> TriggerActionDelegator(IActionDelegator actionDelegator, List<string> deviceIds)
    {
        object payload = GetTaskPayload(deviceIds);

        // The same payload object is sent and returned, so the result shows exactly what the
        // delegator received.
        ActionTriggerResult result = new()
        {
            Results = await actionDelegator.Run(UserAction, new(Payload: payload), ForceExecution),
            Action = UserAction,
            Payload = payload,
        };

        return result;
    }
}
