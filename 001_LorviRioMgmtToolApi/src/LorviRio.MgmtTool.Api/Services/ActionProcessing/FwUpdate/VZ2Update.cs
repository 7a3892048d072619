/*
 * Implements the firmware upload steps of FWUpdateBase for one device family by handing each step
 * to the VZ2 commands in Commands. Update state and progress come from two separate queries.
 * PollForUpdating waits until the device reports the Updating state. The download-based members
 * throw for this type.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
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
	public class VZ2Update : FWUpdateBase
	{
		public VZ2Update(
				ILogger<VZ2Update> logger,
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
		/// Both queries must succeed. If either fails, its CommResult is copied and the result is
		/// returned at once; IsValid becomes true only when both values were read.
		/// </summary>
		protected override async Task<FailableProgressResult> TryIsUpdating(CancellationToken cancellationToken, Device dev)
		{
			var rs = new FailableProgressResult();

			var cmdResult = await _cmds.GetVZ2FWUpdateState(cancellationToken, dev);
			if (cmdResult.CommResult != CommResults.OK)
			{
				rs.CommResult = cmdResult.CommResult;
				return rs;
			}

			var progressResult = await _cmds.GetVZ2FWUpdateProgress(cancellationToken, dev);
			if (progressResult.CommResult != CommResults.OK)
			{
				rs.CommResult = progressResult.CommResult;
				return rs;
			}

			// Busy only while the state is exactly Updating; every other state, including Error,
			// reports not busy.
			rs.IsBusy = cmdResult.Value == VZ2FWUpdateState.Updating;
			rs.Progress = progressResult.Value;
			rs.IsValid = true;

			return rs;
		}

		/// <summary>
		/// Upload data, stop and start map one-to-one onto the VZ2 commands and return their
		/// CommResults unchanged.
		/// </summary>
		protected override async Task<CommResults> SetFWUpdateData(CancellationToken cancellationToken, Device dev, byte[] data, int timeout)
		{
			return await _cmds.SetVZ2FWUpdateData(cancellationToken, dev, data, timeout);
		}

		protected override async Task<CommResults> SetFWUpdateDataStop(CancellationToken cancellationToken, Device dev)
		{
			return await _cmds.SetVZ2FWUpdateStop(cancellationToken, dev);
		}

		protected override async Task<CommResults> SetFWUpdateStart(CancellationToken cancellationToken, Device dev, uint filesize)
		{
			return await _cmds.SetVZ2FWUpdateStart(cancellationToken, dev, filesize);
		}

		/// <summary>
		/// Each round uses a fresh short communication token, so every query is bounded by its own
		/// token rather than the outer one. The outer token ends the loop only between rounds, and
		/// the delay does not observe it.
		/// </summary>
		protected override async Task PollForUpdating(CancellationToken cancellationToken, Device dev)
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				cancellationToken.ThrowIfCancellationRequested();

				using (var shortCTS = NewCommunicationCTS(false))
				{
					var result = await _cmds.GetVZ2FWUpdateState(shortCTS.Token, dev);
					_logger.LogDebug("/S={serial} Received state {State}", dev.SerialNumber, result.Value);
					// A failed query aborts the wait instead of retrying, and an Error state
					// aborts with FwUpdateFailedException. Any state other than Updating or Error
					// leads to another poll after POLLING_WAIT_MS.
					if (result.CommResult != CommResults.OK)
						throw new RallaRenCommunicationException($"Received unexpected CommResult for GetVZ2FWUpdateState: '{result.CommResult}'");
					if (result.Value == VZ2FWUpdateState.Error)
						throw new FwUpdateFailedException($"FW Update Failed while waiting for Updating!");
					if (result.Value == VZ2FWUpdateState.Updating)
						break;

					// wait a short span, to give the device time to respond in the meantime
					await Task.Delay(POLLING_WAIT_MS);
				}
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
