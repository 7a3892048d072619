/*
 * Adds tags to the devices named in the action payload without contacting them. Start loads the
 * targeted devices through the base class, reads the tags from the AddTagsActionPayloadDto payload
 * and hands both to the metadata service. It then builds one result per device, keyed by serial
 * number.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Dal.Enums;
using System.Linq;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Api.Exceptions;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing
{
	public class AddTagsProcessor : ActionProcessorBase, IAddTagsProcessor
	{
		#region Injected DI members
		private readonly IDeviceMetaService _deviceMetaService;
		private readonly IDeviceStateService _deviceStateService;
		#endregion

		#region Cross-method local members
		#endregion

		#region Interface members
		/// <summary>
		/// Start sends no command to a device, only metadata changes, so the device is not reported
		/// as busy and need not be online.
		/// </summary>
		public override bool IsBusyDuringAction {
			get {
				return false;
			}
		}

		public override bool IsOnlineRequired {
			get {
				return false;
			}
		}
		#endregion

		public AddTagsProcessor(ILogger<AddTagsProcessor> logger, IDeviceService deviceService, Commands cmds, IOptions<DeviceManagementConfig> options, IDeviceMetaService deviceMetaService, IDeviceStateService deviceStateService) :
			base(logger, deviceService, cmds, options)
		{
			_deviceMetaService = deviceMetaService;
			_deviceStateService = deviceStateService;
		}

		protected override Task<List<ProcessorResult>> Start()
		{
			var devices = GetDevices();
			var payload = GetPayload<AddTagsActionPayloadDto>();

			// Serial numbers, not DeviceId, identify the devices both for AddTags and for the
			// returned results.
			var deviceIds = devices.Select(d => d.SerialNumber).ToList();

			var tagsDtos = payload.AddedTags;
			_deviceMetaService.AddTags(deviceIds, tagsDtos);

			// Nothing is awaited, so the list is wrapped in a completed task; each device gets a
			// successful result, and an empty device list yields an empty list.
			return Task.FromResult(deviceIds.Select(serialNumber => new ProcessorResult(serialNumber, true)).ToList());
		}
		
	}
}
