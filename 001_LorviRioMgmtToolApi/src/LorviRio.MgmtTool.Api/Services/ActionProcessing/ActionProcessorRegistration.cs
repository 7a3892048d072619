using Microsoft.Extensions.DependencyInjection.Extensions;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing;

public static class ActionProcessorRegistration
{
    /// <summary>
    /// Registers every action processor and the <see cref="ProcessorResolver"/> that picks the processor of a <see cref="UserAction"/>.
    /// </summary>
    public static IServiceCollection RegisterActionProcessors(this IServiceCollection services)
    {
        services.TryAddTransient<IPowerOnProcessor, PowerOnProcessor>();
        services.TryAddTransient<IPowerDownProcessor, PowerOffProcessor>();
        services.TryAddTransient<IRebootProcessor, RebootProcessor>();
        services.TryAddTransient<IRenameDeviceProcessor, RenameDeviceProcessor>();
        services.TryAddTransient<IWakeOnLanProcessor, WakeOnLanProcessor>();
        services.TryAddTransient<ISetRegionSelectionProcessor, SetRegionSelectionProcessor>();
        services.TryAddTransient<ISetTenantProcessor, SetTenantProcessor>();
        services.TryAddTransient<IAddTagsProcessor, AddTagsProcessor>();
        services.TryAddTransient<ITriggerTaskRunnerProcessor, TriggerTaskRunnerProcessor>();
        services.TryAddTransient<ITransferFeaturePackProcessor, TransferFeaturePackProcessor>();
        services.TryAddTransient<IReplaceDeviceProcessor, ReplaceDeviceProcessor>();
        services.TryAddTransient<IReplaceDeviceRequestProcessor, ReplaceDeviceRequestProcessor>();
        services.TryAddTransient<IDeviceRegistrationProcessor, DeviceRegistrationProcessor>();
        services.TryAddTransient<IFirmwareUpdateProcessor, FirmwareUpdateProcessor>();
        services.TryAddTransient<IDownloadLogfileProcessor, DownloadLogfileProcessor>();
        services.TryAddTransient<IGetWebUrlProcessor, GetWebUrlProcessor>();
        services.TryAddTransient<IBackupSettingsProcessor, BackupSettingsProcessor>();
        services.TryAddTransient<IRestoreSettingsProcessor, RestoreSettingsProcessor>();
        services.TryAddTransient<ICreateSettingsTemplateProcessor, CreateSettingsTemplateProcessor>();

        services.TryAddScoped<ProcessorResolver>(provider => action => action switch
        {
            UserAction.PowerUp => provider.GetRequiredService<IPowerOnProcessor>(),
            UserAction.PowerDown => provider.GetRequiredService<IPowerDownProcessor>(),
            UserAction.Reboot => provider.GetRequiredService<IRebootProcessor>(),
            UserAction.RenameDevice => provider.GetRequiredService<IRenameDeviceProcessor>(),
            UserAction.WakeOnLan => provider.GetRequiredService<IWakeOnLanProcessor>(),
            UserAction.SetRegionSelection => provider.GetRequiredService<ISetRegionSelectionProcessor>(),
            UserAction.SetTenant => provider.GetRequiredService<ISetTenantProcessor>(),
            UserAction.AddTags => provider.GetRequiredService<IAddTagsProcessor>(),
            UserAction.TriggerTask => provider.GetRequiredService<ITriggerTaskRunnerProcessor>(),
            UserAction.TransferFeaturePackKey => provider.GetRequiredService<ITransferFeaturePackProcessor>(),
            UserAction.ReplaceDevice => provider.GetRequiredService<IReplaceDeviceProcessor>(),
            UserAction.ReplaceDeviceRequest => provider.GetRequiredService<IReplaceDeviceRequestProcessor>(),
            UserAction.BulkRegistration => provider.GetRequiredService<IDeviceRegistrationProcessor>(),
            UserAction.UpdateFirmware or UserAction.UpdateFirmwareConnectedDevice => provider.GetRequiredService<IFirmwareUpdateProcessor>(),
            UserAction.DownloadLogfile => provider.GetRequiredService<IDownloadLogfileProcessor>(),
            UserAction.GetWebUrl => provider.GetRequiredService<IGetWebUrlProcessor>(),
            UserAction.BackupSettings => provider.GetRequiredService<IBackupSettingsProcessor>(),
            UserAction.RestoreSettings or UserAction.UploadSettingsTemplate => provider.GetRequiredService<IRestoreSettingsProcessor>(),
            UserAction.CreateSettingsTemplate => provider.GetRequiredService<ICreateSettingsTemplateProcessor>(),
            _ => throw new NotSupportedException($"No processor for user action {action}"),
        });
        return services;
    }
}
