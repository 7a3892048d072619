/*
 * Implements the firmware upload steps of FWUpdateBase for another device family through the VZ
 * flash-erase and upload commands in Commands. Before the upload, PrepareProgramming sends a
 * downgrade command when needed and then starts the flash erase. PollForUpdating waits until the
 * device reports erase time left. TryIsUpdating turns that remaining time into a progress
 * percentage. The download-based members throw for this type.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Threading;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Exceptions;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.DeviceHub.Rx;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate
{
	public class VZUpdate : FWUpdateBase
	{
		public VZUpdate(
				ILogger<VZUpdate> logger,
				IFWFileService fWFileService,
				IRallaRenCommunicator rallaRenCommunicator,
				IOptions<DeviceManagementConfig> options,
				IOptions<FirmwareManagementConfig> fwMgmtOptions,
				IDeviceStateService deviceStateService,
				Commands commands,
				IHostManager hostManager,
				IDeviceService deviceService,
				IPushService pushService
			) : base(logger, fWFileService, rallaRenCommunicator, options, fwMgmtOptions, deviceStateService, commands, hostManager, deviceService, pushService)
		{
		}


		/// <summary>
		/// Progress is derived from the erase time left: a reported 30 gives progress 70 and busy,
		/// and 0 gives progress 100 and not busy. A failed query returns with only its CommResult
		/// set.
		/// </summary>
		protected override async Task<FailableProgressResult> TryIsUpdating(CancellationToken cancellationToken, Device dev)
		{
			var rs = new FailableProgressResult();

			var result = await _cmds.GetVZFWUploadEraseFlash(cancellationToken, dev);
			if (result.CommResult != CommResults.OK)
			{
				rs.CommResult = result.CommResult;
				return rs;
			}

			// value of command is flashEraseTimeleft=% expressing the time left for erasing
			int progress = 100 - (int)result.Value;

			rs.IsBusy = progress < 100;
			rs.Progress = progress;
			rs.IsValid = true;

			return rs;
		}

		/// <summary>
		/// Upload data, stop and start map one-to-one onto the VZ upload commands and return their
		/// CommResults unchanged.
		/// </summary>
		protected override async Task<CommResults> SetFWUpdateData(CancellationToken cancellationToken, Device dev, byte[] data, int timeout)
		{
			return await _cmds.SetVZFWUploadData(cancellationToken, dev, data, timeout);
		}

		protected override async Task<CommResults> SetFWUpdateDataStop(CancellationToken cancellationToken, Device dev)
		{
			return await _cmds.SetVZFWUploadDataStop(cancellationToken, dev);
		}

		protected override async Task<CommResults> SetFWUpdateStart(CancellationToken cancellationToken, Device dev, uint filesize)
		{
			return await _cmds.SetVZFWUploadDataStart(cancellationToken, dev, filesize);
		}

		/// <summary>
		/// Polls with a fresh short communication token per query until the device reports a
		/// positive erase time left, which means the erase sent in PrepareProgramming is under way.
		/// A failed query throws instead of retrying. A zero reading waits POLLING_WAIT_MS and asks
		/// again.
		/// </summary>
		protected override async Task PollForUpdating(CancellationToken cancellationToken, Device dev)
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				cancellationToken.ThrowIfCancellationRequested();

				using (var shortCTS = NewCommunicationCTS(false))
				{
					var result = await _cmds.GetVZFWUploadEraseFlash(shortCTS.Token, dev);
					if (result.CommResult != CommResults.OK)
						throw new RallaRenCommunicationException($"Received unexpected CommResult for VZ: '{result.CommResult}'");
					if (result.Value > 0)
						break;

					// wait a short span, to give the device time to respond in the meantime
					await Task.Delay(POLLING_WAIT_MS);
				}
			}
		}

		/// <summary>
		/// Order matters: the downgrade command has to reach the device before the erase and the
		/// upload that follows. Both commands share one short communication token. If either
		/// command fails, the failure is logged with the serial and thrown as
		/// RallaRenCommunicationException.
		/// </summary>
		protected override async Task PrepareProgramming(Device dev, FWFile file)
		{
			using var shortCTS = NewCommunicationCTS(false);
			// Determine if this upload is a downgrade. If so, we need to send a `set_fw_downgrade` command to the device before uploading the new version.
			// Simply uploading the file to the device will fail if we are downgrading. We need to allow the device to downgrade the fw first.
			if (file.Version.CompareTo(dev.FWVersion) < 0)
			{
				// Runs only when the file's version compares lower than the device's reported
				// version; equal or higher versions go straight to the erase.
				var downgradeResult = await _cmds.SetVZFWDowngrade(shortCTS.Token, dev);
				if (downgradeResult != CommResults.OK)
				{
					_logger.LogError("/S={serial}" + $" Failed to send 'FW Downgrade' command ({downgradeResult})", dev.SerialNumber);
					throw new RallaRenCommunicationException($"Failed to send 'FW Downgrade' command ({downgradeResult})");
				}
			}

			// erase flash
			var result = await _cmds.SetVZFWUploadEraseFlash(shortCTS.Token, dev);
			// The erase is sent on every call, whether the update is an upgrade or a downgrade.
			if (result != CommResults.OK)
			{
				_logger.LogError("/S={serial}" + $" Failed to send 'FW Erase Flash' command ({result})", dev.SerialNumber);
				throw new RallaRenCommunicationException($"Failed to send 'FW Erase Flash' command ({result})");
			}
		}

		/// <summary>
		/// This type supports only the direct upload path; these download members throw
		/// NotImplementedException when called.
		/// </summary>
		protected override Task<CommResults> DownloadRaucb(Device device, CancellationToken cancellationToken, string url)
		{
            throw new NotImplementedException($"{nameof(DownloadRaucb)} is currently not supported");
        }

        protected override Task<CommResults> DownloadWgz(Device device, CancellationToken cancellationToken, string url, string fwVersion)
        {
            throw new NotImplementedException($"{nameof(DownloadWgz)} is currently not supported");
        }

        protected override Task<ProgressResult> IsDownloading(CancellationToken cancellationToken, Device dev)
        {
            throw new NotImplementedException($"{nameof(IsDownloading)} is currently not supported");
        }
    }
}
