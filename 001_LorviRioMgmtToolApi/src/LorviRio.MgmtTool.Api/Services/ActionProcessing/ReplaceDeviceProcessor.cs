/*
 * Replaces one device with another: Start looks up the source and target devices named in the
 * action payload, and ReplaceDevice then runs a fixed sequence of steps on the target. The steps
 * are: copy tenant and tags from the source's metadata, run an optional firmware update with a
 * restart, activate feature packs, and restore the source's newest settings backup followed by
 * another restart. Each step catches its own exceptions and reports a bool. The first failing step
 * ends the sequence with a Failed result carrying a short reason. All device commands share the
 * base class's _totalCancToken, so cancelling it aborts whichever step is running.
 */
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Shared.RallaRen;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Dal.Models;
using System.IO;
using System.Security.Cryptography;
using LorviRio.MgmtTool.Shared.FPMgmt.Model;
using LorviRio.MgmtTool.Shared.FPMgmt;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Shared.Const;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing
{
    public class ReplaceDeviceProcessor(
    ILogger<ReplaceDeviceProcessor> logger,
    IDeviceService deviceService,
    Commands cmds,
    IOptions<DeviceManagementConfig> options,
    ISettingsFileService settingsFileService,
    IDeviceStateService deviceStateService,
    IRallaRenCommunicator rallaRenCommunicator,
    IDeviceMetaService deviceMetaService,
    IFWUpdateWorkerDeprecated fWUpdateWorker) : ActionProcessorBase(logger, deviceService, cmds, options), IReplaceDeviceProcessor
    {
        private readonly ISettingsFileService _settingsFileService = settingsFileService;
        private readonly IDeviceStateService _deviceStateService = deviceStateService;
        private readonly IRallaRenCommunicator _rallaRenCommunicator = rallaRenCommunicator;
        private readonly IFWUpdateWorkerDeprecated _fwUpdateWorker = fWUpdateWorker;
        private readonly IDeviceMetaService _deviceMetaService = deviceMetaService;
        /// <summary>
        /// Overrides the base processor's total timeout, since this single action may wait through
        /// a firmware update and up to two device restarts.
        /// </summary>
        public override int TotalTimeoutMilliseconds => 3600000; // 60 minutes

        protected override async Task<List<ProcessorResult>> Start()
        {
            var replaceDeviceRequest = GetPayload<ReplaceDeviceActionPayloadDto>();
            // Both devices are read with all properties so that the source's DeviceMeta, its tags
            // and its tenant are available for copying. These lookups sit outside the try, so an
            // exception here leaves Start without a result list or a state evaluation.
            var devSource = _deviceService.GetUnfiltered(replaceDeviceRequest.DeviceIdSource, props: DeviceReadOptions.AllProperties);
            var targetDevice = _deviceService.GetUnfiltered(replaceDeviceRequest.DeviceIdTarget, props: DeviceReadOptions.AllProperties);
            try
            {
                // If either device is missing, no step runs at all and the failure is reported
                // against the source device id.
                if (devSource != null && targetDevice != null)
                {
                    // Exactly one result is returned, and it always refers to the target device
                    // id.
                    var result = new List<ProcessorResult>
                        {
                            await ReplaceDevice(devSource, targetDevice)
                        };
                    return result;
                }
                else
                {
                    _logger.LogError(nameof(ReplaceDeviceProcessor) +
                        $": Device-Replacement failed! DeviceIdSource: <{replaceDeviceRequest.DeviceIdSource}>, DeviceIdTarget: <{replaceDeviceRequest.DeviceIdTarget}>");
                    return new List<ProcessorResult>()
                    {
                        ProcessorResult.Failed(replaceDeviceRequest.DeviceIdSource, "Devices not found")
                    };
                }
            }
            catch (Exception e)
            {
                // Covers exceptions thrown outside ReplaceDevice's own handler, such as in the
                // null checks or list construction; the result again names the source device.
                _logger.LogError(e, nameof(ReplaceDeviceProcessor) +
                    $": An error occured during device-replacement workflow! DeviceIdSource: <{replaceDeviceRequest.DeviceIdSource}>, DeviceIdTarget: <{replaceDeviceRequest.DeviceIdTarget}>");
                return new List<ProcessorResult>()
                {
                    ProcessorResult.Failed(replaceDeviceRequest.DeviceIdSource)
                };
            }
            finally
            {
                // Runs on success, failure and exception alike, so the target's state is
                // re-evaluated after every attempt where the target was found. It is skipped only
                // when the target lookup returned null.
                if (targetDevice != null)
                {
                    _deviceStateService.RequestStateTransition(Trigger.Evaluate, targetDevice);
                }
            }
        }

        private async Task<ProcessorResult> ReplaceDevice(Device devSource, Device devTarget)
        {
            try
            {
                // Reads the same payload type that Start read, to get the firmware version and
                // feature pack key.
                var payload = GetPayload<ReplaceDeviceActionPayloadDto>();

                // assignment of tenant and tags
                if (!AssignmentTenantAndTags(devTarget, devSource))
                {
                    // Steps run in order: metadata, firmware, feature packs, settings restore. A
                    // failure stops the later steps but leaves changes already made on the target
                    // in place.
                    _logger.LogError("ReplaceDevice: Tag-assignment failed for device " + devTarget.SerialNumber);
                    return ProcessorResult.Failed(devTarget.DeviceId, "Tag-assignment failed");
                }

                // FW-UPDATE
                if (!string.IsNullOrEmpty(payload.FwVersion) && !await FwUpdate(devTarget, payload.FwVersion))
                {
                    // Reached only when a firmware version was given and the update or its restart
                    // failed. An empty or null FwVersion skips the update and continues with
                    // feature packs.
                    _logger.LogError("ReplaceDevice: FW Update failed for device " + devTarget.SerialNumber);
                    return ProcessorResult.Failed(devTarget.DeviceId, "FW-update failed");
                }

                // ACTIVATE FEATURE PACKS
                bool resultActivateFeaturepack = await ActivateFeaturepacks(devTarget, payload.FeaturePackKey);
                // Unlike the firmware version, the feature pack key is passed on without an empty
                // check.
                if (!resultActivateFeaturepack)
                {
                    _logger.LogError("ReplaceDevice: Featurepack activation failed for device " + devTarget.SerialNumber);
                    return ProcessorResult.Failed(devTarget.DeviceId, "Featurepack activation failed");
                }

                // RESTORE BACKUP
                bool resultRestoreDeviceBackup = await RestoreDeviceBackup(devSource, devTarget);
                // The backup taken from the source device is written onto the target device.
                if (!resultRestoreDeviceBackup)
                {
                    _logger.LogError("ReplaceDevice: RestoreDeviceBackup failed for device " + devTarget.SerialNumber);
                    return ProcessorResult.Failed(devTarget.DeviceId, "Restore device-backup failed");
                }

                _logger.LogInformation($"Device-Replacement successfully finished (SourceDevice: {devSource.SerialNumber}, TargetDevice: {devTarget.SerialNumber})");

                return ProcessorResult.Succeded(devTarget.DeviceId);
            }
            catch (Exception e)
            {
                // Logs the source address even though the steps act on the target, while the
                // result uses the target id.
                _logger.LogError(e, devSource.Address + ": Unexpected exception occurred");
                return ProcessorResult.Failed(devTarget.DeviceId, e);
            }
        }

        private bool AssignmentTenantAndTags(Device devTarget, Device devSource)
        {
            try
            {
                // Copies only tag ids and names. Name is null whenever a meta tag's Tag reference
                // is null.
                List<TagDto> tags = new List<TagDto>();
                // When the source has no DeviceMeta, nothing is assigned and the method still
                // returns true, so the workflow continues.
                if (devSource.DeviceMeta != null)
                {
                    if (devSource.DeviceMeta.DeviceMetaTags?.Count > 0)
                    {
                        foreach (var devTag in devSource.DeviceMeta.DeviceMetaTags)
                        {
                            tags.Add(new TagDto { Id = devTag.TagId, Name = devTag.Tag?.Name });
                        }
                    }
                    // The tenant falls back to TenantConst.UNASSIGNED_TENANT_ID when the source's
                    // TenantId is null; tags may be an empty list.
                    _deviceMetaService.GetOrCreateMetaData(devTarget.SerialNumber, devSource?.DeviceMeta?.TenantId ?? TenantConst.UNASSIGNED_TENANT_ID, tags, true);
                }

                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "AssignmentTenantAndTags: Unexpected exception occurred during tag/tenant-assignment on device " + devTarget.SerialNumber);
                return false;
            }
        }

        private async Task<bool> ActivateFeaturepacks(Device dev, string featurePackKey)
        {
            try
            {
                // Any comm result other than CommResults.OK counts as failure; exceptions also
                // yield false.
                var activateResult = await _cmds.SetCBFeaturePacks(_totalCancToken, dev, featurePackKey);
                return activateResult == CommResults.OK;
            }
            catch (Exception e)
            {
                _logger.LogError(e, nameof(ActivateFeaturepacks) + $": Unexpected exception occurred when trying to activate featureback {featurePackKey} on device {dev.SerialNumber}");
                return false;
            }
        }

        private async Task<bool> RestoreDeviceBackup(Device devSource, Device devTarget)
        {
            try
            {
                byte[] settingsData;
                try
                {
                    // Picks the backup with the latest Created value. If GetBackups returns null
                    // or an empty collection, settingsFile is null and the restore is reported as
                    // not possible.
                    var settingsFile = _settingsFileService.GetBackups(devSource.DeviceId)?.OrderByDescending(b => b.Created)?.FirstOrDefault();
                    if (settingsFile == null)
                    {
                        _logger.LogWarning("RestoreDeviceBackup: Backup-file for device " + devSource.SerialNumber + " not found");
                        return false;
                    }
                    // Reads the whole backup file into memory before sending it to the device.
                    settingsData = await File.ReadAllBytesAsync(settingsFile.Path);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "RestoreDeviceBackup: Failed to get settings data from file system");
                    return false;
                }

                // Sends the bytes using the SettingsRestore action, after which the target is
                // expected to restart.
                var result = await _cmds.RestoreSystemSettings(_totalCancToken, devTarget,
                    settingsData, CBSystemRestoreAction.SettingsRestore);
                if (result != CommResults.OK)
                {
                    _logger.LogError($"RestoreDeviceBackup: Failed to restory settings on device " + devTarget.SerialNumber);
                    return false;
                }

                // Waits for the target to go through a restart state transition under the shared
                // cancellation token. A false result fails the whole replacement, even though the
                // settings were already written.
                var restart = await _deviceStateService.RequestRestartStateTransition(devTarget, _totalCancToken);
                if (restart)
                {
                    // Dropped only after a successful restart.
                    _rallaRenCommunicator.RemoveCommunicator(devTarget); // Remove old manually and let garbage-collector handle it.
                }
                else
                {
                    _logger.LogError("RestoreDeviceBackup: Error while waiting on device-restart of device " + devTarget.SerialNumber);
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "RestoreDeviceBackup: Unexpected exception occurred when trying to restore backup of " + devSource.SerialNumber);
            }

            // Reached only after an exception in the outer try; every other path returns inside
            // it.
            return false;
        }

        private async Task<bool> FwUpdate(Device devTarget, string fwVersion)
        {
            try
            {
                // Builds a firmware payload for this one device, reusing the firmware worker's
                // normal single-device path.
                var fwUpdatePayload = new FirmwareActionPayloadDto()
                {
                    FirmwareVersion = new FWVersionDto { Version = fwVersion },
                    DeviceIds = new List<string>() { devTarget.DeviceId }
                };
                var result = await _fwUpdateWorker.ExecuteFWUpdate(_totalCancToken, fwUpdatePayload, devTarget);
                var resultState = result.Success;
                // A restart is requested only after a successful update, and its outcome becomes
                // the method's result. A failed update returns false without a restart.
                if (resultState)
                {
                    resultState = await _deviceStateService.RequestRestartStateTransition(devTarget, _totalCancToken);
                }

                return resultState;
            }
            catch (Exception e)
            {
                // Exceptions from the worker or the restart wait, including cancellation, are
                // logged and turned into false.
                _logger.LogError(e, nameof(FwUpdate) + $": Unexpected exception occurred when trying to run FW-Update on device {devTarget.SerialNumber} to version {fwVersion}");
                return false;
            }
        }

    }
}
