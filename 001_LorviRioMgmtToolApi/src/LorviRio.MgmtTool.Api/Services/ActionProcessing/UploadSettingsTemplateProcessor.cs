/*
 * Applies one stored settings template to every device of the action and returns one result per
 * device. Start reads the payload and runs ApplyTemplate for all devices at the same time. Each
 * run opens its own service scope and picks the upload path by device kind: PF4/PF5 get the
 * extracted archive, CB gets the template merged into its current settings, and any other device
 * gets the PF1 content. A successful upload is followed by a shutdown state transition bounded by
 * the action's cancellation token. A failed upload or an exception requests an Evaluate transition
 * instead.
 */
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Api.Services.TaskScheduler.Payload;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Const;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing;

/// <summary>
/// Applies a stored settings template to the passed devices, which restart afterwards.
/// </summary>
public class UploadSettingsTemplateProcessor(
    ILogger<UploadSettingsTemplateProcessor> logger,
    IDeviceService deviceService,
    Commands cmds,
    IOptions<DeviceManagementConfig> options,
    IOptions<SettingsManagementConfig> settingsOptions,
    IDeviceStateService deviceStateService,
    IServiceScopeFactory scopeFactory) : ActionProcessorBase(logger, deviceService, cmds, options), IUploadSettingsTemplateProcessor
{
    /// <summary>
    /// The shutdown timeout is in seconds and this property is in milliseconds, so a constant of
    /// 120 would give 120000.
    /// </summary>
    public override int TotalTimeoutMilliseconds => TimeoutConst.SHUTDOWN_TIMEOUT_SECONDS * 1000;

    protected override async Task<List<ProcessorResult>> Start()
    {
        var payload = GetPayload<UploadSettingsTemplatePayload>();
        // Task.WhenAll returns the results in device order. ApplyTemplate catches its own
        // exceptions, so one failing device cannot fault the whole batch.
        var results = await Task.WhenAll(GetDevices().Select(dev => ApplyTemplate(dev, payload.SettingsTemplateId)));
        return results.ToList();
    }

    private async Task<ProcessorResult> ApplyTemplate(Device dev, int templateId)
    {
        try
        {
            // Devices are processed in parallel, so each gets its own scope and no scoped service
            // instance is shared between them. The scope is disposed when the method returns.
            using var scope = scopeFactory.CreateScope();
            var settingsService = scope.ServiceProvider.GetRequiredService<IDeviceSettingsService>();
            var persistenceService = scope.ServiceProvider.GetRequiredService<ISettingsPersistenceService>();

            bool uploaded;
            // The PF4/PF5 check comes first, and a device that is neither PF4/PF5 nor CB falls
            // through to the PF1 upload.
            if (dev.IsPF4OrPF5)
            {
                uploaded = await settingsService.ApplySettingsArchive(dev, persistenceService.GetExtractedSettingsArchive(templateId));
            }
            else if (dev.IsCB)
            {
                var template = persistenceService.GetSettingsPack(templateId);
                // The device's current settings are downloaded first, and the upload carries the
                // template merged onto them.
                var merged = settingsService.MergeSettings(template, await settingsService.DownloadSettings(dev.DeviceId, false));
                // Rollback is used only when the template asks for it and the configuration has
                // not disabled the restoration fallback.
                var rollback = settingsService.ShouldUseRollbackOption(template) && !settingsOptions.Value.DisableSettingsRestorationFallback;
                uploaded = await settingsService.UploadSettings(dev.DeviceId, merged,
                    rollback ? CBSystemRestoreAction.RestoreWithRollback : CBSystemRestoreAction.RestoreWithoutRollback);
            }
            else
            {
                uploaded = await settingsService.UploadPf1Settings(dev.DeviceId, persistenceService.Get(templateId).Content.Content);
            }

            if (uploaded)
            {
                // The wait is bounded by the action's shared token. A false result is reported as
                // a restart timeout even though the upload succeeded.
                var restart = await deviceStateService.RequestShutdownStateTransition(dev, _totalCancToken, false);
                return restart ? ProcessorResult.Succeded(dev.DeviceId) : ProcessorResult.Failed(dev.DeviceId, "Restart timeout");
            }

            // With no restart after a failed upload, the device is sent to Evaluate so that its
            // state is recomputed.
            deviceStateService.RequestStateTransition(Trigger.Evaluate, dev);
            return ProcessorResult.Failed(dev.DeviceId, "Upload of settings template failed");
        }
        catch (Exception e)
        {
            // The log identifies the device by serial number, address and firmware version,
            // together with the template id.
            _logger.LogError(e, $"Device <{dev.SerialNumber}/{dev.Address}/{dev.FWVersion}>. Applying settings template <{templateId}> failed");
            deviceStateService.RequestStateTransition(Trigger.Evaluate, dev);
            return ProcessorResult.Failed(dev.DeviceId, e);
        }
    }
}
