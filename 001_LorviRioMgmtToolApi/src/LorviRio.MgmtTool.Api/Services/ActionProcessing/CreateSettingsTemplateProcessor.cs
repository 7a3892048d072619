/*
 * Builds a settings template from one source device and saves it under the name given in the
 * action payload. Start rejects multi-device selections, reloads the device with all properties
 * and picks a path by device family. CB devices get a settings pack filtered to the selected
 * groups, PF4/PF5 devices get a template archive, and all other devices get their downloaded PF1
 * settings after a firmware check. Each path turns a null archive, a failed save or a save
 * exception into a failed result rather than throwing. Whatever the outcome, every selected device
 * is then asked to re-evaluate its state, and the total time is logged.
 */
using System.Diagnostics;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Models.Meta;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.Settings;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Helpers;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using Microsoft.Extensions.Options;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing;

public class CreateSettingsTemplateProcessor : ActionProcessorBase, ICreateSettingsTemplateProcessor
{
    private readonly ISettingsPersistenceService _settingsPersistenceService;
    private readonly IDeviceSettingsService _deviceSettingsService;
    private readonly IDeviceStateService _deviceStateService;

    public CreateSettingsTemplateProcessor(ILogger<CreateSettingsTemplateProcessor> logger, IDeviceService deviceService, Commands cmds, IOptions<DeviceManagementConfig> options, IDeviceStateService deviceStateService, IServiceScopeFactory scopeFactory) : base(logger, deviceService, cmds, options)
    {
        _deviceStateService = deviceStateService;

        // The settings and persistence services are resolved from a scope created here, so they
        // share one scope and live as long as this processor; the state service is injected
        // directly.
        var scope = scopeFactory.CreateScope();
        _deviceSettingsService = scope.ServiceProvider.GetRequiredService<IDeviceSettingsService>();
        _settingsPersistenceService = scope.ServiceProvider.GetRequiredService<ISettingsPersistenceService>();
    }

    protected override async Task<List<ProcessorResult>> Start()
    {
        var results = new List<ProcessorResult>();

        var payload = GetPayload<CreateSettingsTemplateActionPayloadDto>();
        var devices = GetDevices();

        Stopwatch sw = Stopwatch.StartNew();

        try
        {
            // Only one source device is allowed. With two or more, each selected device gets its
            // own failed result and nothing is read or saved, though the finally block still
            // triggers their state evaluation.
            if (devices.Count > 1)
            {
                devices.ForEach(dev => results.Add(ProcessorResult.Failed(dev.DeviceId, "Device-multiselection not allowed")));
                return results;
            }

            // The device is fetched again by the payload's first id with all properties loaded,
            // because the branch checks and save calls below read its flags, firmware version and
            // type.
            var dev = _deviceService.Get(payload.DeviceIds, DeviceReadOptions.AllProperties).First();

            // CB is tested first, so a device flagged as both CB and PF4/PF5 takes the CB path; a
            // device that is neither falls through to the VZ path.
            if (dev.IsCB)
            {
                results.Add(await CreateCB_Template(payload, dev));
            }
            else
            {
                if (dev.IsPF4OrPF5)
                {
                    results.Add(await CreatePF4_Template(payload, dev));
                }
                else
			        {
                    results.Add(await CreateVZ_Template(payload, dev));
                }
            }
            return results;
        }
        catch (Exception ex)
        {
            // The error is logged and rethrown, so the caller gets the exception instead of a
            // result list.
            _logger.LogError(ex, $"Error creating template for device <{payload?.DeviceIds?.First()}>.");
            throw;
        }
        finally
        {
            // Runs after success, early return and exception alike, and requests an Evaluate
            // transition for every selected device, not just the processed one.
            devices.ForEach(dev => _deviceStateService.RequestStateTransition(Trigger.Evaluate, dev));
            sw.Stop();
            _logger.LogInformation($"CST: {sw.ElapsedMilliseconds}ms by Processor");
        }
    }

    #region PF4

    private async Task<ProcessorResult> CreatePF4_Template(CreateSettingsTemplateActionPayloadDto payload, Device dev)
    {
        // The call goes through the concrete DeviceSettingsService, so the injected implementation
        // must be that type or the cast throws; since the cast is outside the try below, that
        // exception reaches Start, which logs and rethrows it.
        var settingsArchive = await ((DeviceSettingsService)_deviceSettingsService).GetTemplateSettingsArchive(dev, payload.SelectedSettings);

        if (settingsArchive is null)
        {
            _logger.LogError($"{payload.Name}: Failed to create template settings pack from source device {dev.DeviceId}/{dev?.DeviceType?.Type}");
            return ProcessorResult.Failed(dev!.DeviceId, "Settings-pack creation failed");
        }

        try
        {
            // This TrySave overload reports success as a boolean; a false return and a thrown
            // exception both become failed results for the device.
            if (_settingsPersistenceService.TrySave(payload.Name, dev.FWVersion, dev.DeviceTypeId, settingsArchive))
            {
                return ProcessorResult.Succeded(dev.DeviceId);
            }
            return ProcessorResult.Failed(dev.DeviceId, "Saving settings-pack failed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, payload.Name + "/CreateCB_Template: Unexpected exception saving settings template occurred");
            return ProcessorResult.Failed(dev.DeviceId, ex);
        }
    }

    #endregion PF4

    #region VZ

    private async Task<ProcessorResult> CreateVZ_Template(CreateSettingsTemplateActionPayloadDto payload, Device dev)
    {
        // VZ devices that fail this firmware check get a failed result before any download is
        // attempted.
        if (!FWHelper.VZHasLimittedSettingsTemplates(dev))
        {
            _logger.LogWarning($"Device <{dev.SerialNumber}/{dev.Address}> does not support settingstemplates -> return");
            return ProcessorResult.Failed(dev.DeviceId, "Settings-pack creation not supported");
        }

        // Unlike the other paths, this one ignores the payload's selected settings and stores the
        // whole downloaded PF1 settings archive.
        var settingsArchive = await _deviceSettingsService.DownloadPF1Settings(dev.DeviceId);

        if (settingsArchive is null)
        {
            _logger.LogError($"{payload.Name}: Failed to create template settings pack from source device {dev.DeviceId}/{dev?.DeviceType?.Type}");
            return ProcessorResult.Failed(dev!.DeviceId, "Settings-pack creation failed");
        }

        try
        {
            var saveResult = _settingsPersistenceService.TrySave(payload.Name, dev.FWVersion, dev.DeviceType.Id, settingsArchive);
            // This TrySave overload returns a saved record. Success needs a non-null record with
            // an Id above zero, so a null record and an Id of 0 both count as failure.
            return saveResult?.Id > 0 ? ProcessorResult.Succeded(dev.DeviceId) : ProcessorResult.Failed(dev.DeviceId, "Saving settings-pack failed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, payload.Name + "/CreateVZ_Template: Unexpected exception saving settings template occurred");
            return ProcessorResult.Failed(dev.DeviceId, ex);
        }
    }

    #endregion VZ

    #region CB

    private async Task<ProcessorResult> CreateCB_Template(CreateSettingsTemplateActionPayloadDto payload, Device dev)
    {
        // Selected group names are converted to enum values first, so the pack covers only the
        // groups whose names match a DeviceSettingsGroupType member.
        var settingsPack = await _deviceSettingsService.GetTemplateSettingsPack(dev.DeviceId, GetSettingsGroupTypes(payload.SelectedSettings));

        if (settingsPack is null)
        {
            _logger.LogError($"{payload.Name}: Failed to create template settings pack from source device {dev.DeviceId}/{dev?.DeviceType?.Type}");
            return ProcessorResult.Failed(dev!.DeviceId, "Settings-pack creation failed");
        }

        try
        {

            Stopwatch sw2 = Stopwatch.StartNew();

            if (_settingsPersistenceService.TrySave(payload.Name, dev.FWVersion, dev.DeviceTypeId, settingsPack))
            {
                // Persistence time is logged only when the save succeeds.
                _logger.LogInformation($"CST: {sw2.ElapsedMilliseconds}ms by Persistence");
                return ProcessorResult.Succeded(dev.DeviceId);
            }
            return ProcessorResult.Failed(dev.DeviceId, "Saving settings-pack failed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, payload.Name + "/CreateCB_Template: Unexpected exception saving settings template occurred");
            return ProcessorResult.Failed(dev.DeviceId, ex);
        }
    }

    /// <summary>
    /// Filters the full enum list by exact, case-sensitive name match. The result follows enum
    /// declaration order, drops unknown names and holds each group at most once: with members A and
    /// B declared in that order, input {"B", "b", "A", "B"} returns [A, B].
    /// </summary>
    private DeviceSettingsGroupType[] GetSettingsGroupTypes(string[] settingsGroups)
    {
        var allSettingsGroupTypes = Enum.GetValues<DeviceSettingsGroupType>();

        return allSettingsGroupTypes.Where(x => settingsGroups.Contains(x.ToString())).ToArray();
    }

    #endregion CB
}
