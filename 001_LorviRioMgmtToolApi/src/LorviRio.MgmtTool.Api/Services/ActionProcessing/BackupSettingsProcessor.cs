/*
 * Creates and stores a settings backup for each device named in the action payload. Start runs
 * CreateBackup concurrently for all devices, then asks the state service to re-evaluate each
 * device's state. CreateBackup reads the backup data, then the feature-pack info, persists both
 * through the settings file service and prunes that device's backup directory. Every failure
 * becomes a failed ProcessorResult instead of an exception, so one device cannot stop the others.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Shared.RallaRen;


namespace LorviRio.MgmtTool.Api.Services.ActionProcessing
{
	/// <summary>
	/// Create settings-backup of passed devices.
	/// </summary>
	public class BackupSettingsProcessor : ActionProcessorBase, IBackupSettingsProcessor
	{
		#region local member
		private readonly ISettingsFileService _settingsFileService;
		private readonly IDeviceStateService _deviceStateService;
		/// <summary>
		/// Retention limit taken from DataRetentionConfig, passed to ReorganizeBackupDirectory
		/// after each successful save.
		/// </summary>
		private readonly int _maxBackupFileCount;
		#endregion

		#region ctor
		public BackupSettingsProcessor(ILogger<BackupSettingsProcessor> logger, IDeviceService deviceService, Commands cmds, IOptions<DeviceManagementConfig> options,
			IDeviceStateService deviceStateService, ISettingsFileService settingsFileService, IOptions<DataRetentionConfig> dataRetentionConfig) :
			base(logger, deviceService, cmds, options)
		{
			_deviceStateService = deviceStateService;
			_settingsFileService = settingsFileService;
			_maxBackupFileCount = dataRetentionConfig.Value.MaxBackupFileCount;
		}
		#endregion


		protected override async Task<List<ProcessorResult>> Start()
		{
			var payload = GetPayload<PayloadBaseDto>();
			var devices = GetDevices();

			// The finally block triggers Evaluate for every device even if the backups throw, so
			// no device is left in its processing state.
			try {
				// Task.WhenAll keeps input order, so with three devices the result array holds
				// three entries in the same order as devices.
				var ret = await Task.WhenAll(devices.Select(dev => CreateBackup(dev, _maxBackupFileCount)));
				return ret.ToList();
			} finally {            
                //Reset the device states once they are not in a processing state anymore.
                devices.ForEach(dev => _deviceStateService.RequestStateTransition(Trigger.Evaluate, dev));
            }
		}


		/// <summary>
		/// The steps run in order and each one stops early with a failed result, so no file is
		/// written unless both device commands returned OK.
		/// </summary>
		private async Task<ProcessorResult> CreateBackup(Device device, int maxBackupFileCount)
		{
			try {
				// The action's overall cancellation token is used; anything thrown here or later
				// lands in the catch below.
				CommandResult<byte[]> ret = await _cmds.GetSystemSettingsBackup(_totalCancToken, device);
				byte[] backupData;
				if(ret.CommResult == CommResults.OK) {
					backupData = ret.Value;
				} else {
					_logger.LogError($"CreateBackup: Failed to retrieve backup-data from device<{device.Address}>");
					return ProcessorResult.Failed(device.DeviceId, "Get-backup command failed", ApiResponseCode.None);
				}
                // Feature-pack info is saved together with the backup data and firmware version in
                // the same file entry.
                var fwpkg = await _cmds.GetCBFeaturePacks(_totalCancToken, device);
                CBFeaturePack cbFeatPacks;
                if (fwpkg.CommResult == CommResults.OK) {
                    cbFeatPacks = fwpkg.Value;
                } else {
                    _logger.LogError($"CreateBackup: Failed to retrieve featurepack-info from device <{device.Address}>");
                    return ProcessorResult.Failed(device.DeviceId, "Get-featurepack command failed", ApiResponseCode.None);
                }
				var res = _settingsFileService.AddFile(device.DeviceId, device.FWVersion, cbFeatPacks, backupData);
				// The directory is only reorganized after a successful AddFile, so a failed save
				// never prunes existing backups.
				if (res) {
					_settingsFileService.ReorganizeBackupDirectory(device.DeviceId, maxBackupFileCount);
				}
				return res ? ProcessorResult.Succeded(device.DeviceId) : ProcessorResult.Failed(device.DeviceId, "Backup file persistence failed", ApiResponseCode.None);
			} catch(System.Exception ex) {
				_logger.LogError(ex, $"CreateBackup: Unexpected exception occurred");
				return ProcessorResult.Failed(device.DeviceId, ex, ApiResponseCode.None);
			}
		}
	}
}
