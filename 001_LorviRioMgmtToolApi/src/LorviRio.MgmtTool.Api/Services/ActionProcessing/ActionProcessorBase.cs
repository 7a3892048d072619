using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Exceptions;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.RallaRen;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing
{
	/// <summary>
	/// Base class for all subsequent action processor.
	/// </summary>
	public abstract class ActionProcessorBase : IActionProcessor
	{
#pragma warning disable CS8618 // injected DI objects (being set at invocation of Start())
		#region Injected DI members
		protected readonly IDeviceService _deviceService;
		protected readonly Commands _cmds;
		protected readonly ILogger _logger;
		#endregion

		#region Start-method provided members
		/// <summary>
		/// Set on every Start call, so an instance carries the state of one action. Processors are
		/// registered as transient, so each resolve creates a new instance.
		/// </summary>
		protected Dictionary<string, OperatingState> _oldOperatingStates;
		protected object _payload;
		#endregion

		#region Properties available in sub-class Start() method
		protected UserActionContext _context;
		protected readonly DeviceManagementConfig _config;
		protected CancellationToken _totalCancToken;
		#endregion
#pragma warning restore CS8618

		#region Interface implementation members
		public int CommunicationTimeout {
			get; private set;
		}

		/// <summary>
		/// Defaults to CommunicationTimeout from DeviceManagementConfig. ActionDelegator uses this
		/// value as the cancellation deadline, in milliseconds, for the whole action.
		/// </summary>
		public virtual int TotalTimeoutMilliseconds {
			get {
				return CommunicationTimeout;
			}
		}

		/// <summary>
		/// With the default, ActionDelegator rejects the action when any target device is Offline.
		/// Override to return false for actions that must reach offline devices.
		/// </summary>
		public virtual bool IsOnlineRequired {
			get {
				return true;
			}
		}

		/// <summary>
		/// With the default, target devices are checked for busy and moved to Busy before Start.
		/// Override to return false to skip both steps.
		/// </summary>
		public virtual bool IsBusyDuringAction {
			get {
				return true;
			}
		}                         
		#endregion

		protected ActionProcessorBase(ILogger logger, IDeviceService deviceService, Commands cmds,
			IOptions<DeviceManagementConfig> options)
		{
			_logger = logger;
			_deviceService = deviceService;
			_cmds = cmds;
			_config = options.Value;
			CommunicationTimeout = options.Value.CommunicationTimeout;
		}


		#region Common non-interface-memebers
		/// <summary>
		/// Lets the derived classes initialize their internal state when Start() is called by the Entry processor.
		/// </summary>
		/// <param name="payload">Additional processor-specific data supplied by the action invoker.</param>
		/// <param name="context">Instance of the <see cref="UserActionContext"/> class.</param>
		private void Init(CancellationToken cancellationToken, object payload, UserActionContext context)
		{
			_payload = payload;
			_context = context;
			_totalCancToken = cancellationToken;
		}

		/// <summary>
		/// Allows sub-classes to start processing the command.
		/// </summary>
		/// <param name="payload">Additional processor-specific data supplied by the action invoker.</param>
		/// <param name="context">Instance of the <see cref="UserActionContext"/> class.</param>
		public async Task<List<ProcessorResult>> Start<P>(CancellationToken cancellationToken, P payload, UserActionContext context)
		{
			// Init must run before the abstract Start, so that the payload, context and token are
			// visible there.
			Init(cancellationToken, payload, context);

			// return results
			var ret = await Start();
			return ret;
		}

		/// <summary>
		/// Casts the generic payload to the required type.
		/// </summary>
		/// <typeparam name="P"></typeparam>
		/// <returns></returns>
		protected P GetPayload<P>()
		{
			// A hard cast: a payload of another type throws InvalidCastException.
			return (P)_payload;
		}

		/// <summary>
		/// Queries the current action's targeted <see cref="Device"/>s from <see cref="IDeviceService"/>.
		/// </summary>
		/// <param name="payload">Payload whose device ids are used instead of the action's payload (default <see langword="null"/>).</param>
		/// <returns></returns>
		protected List<Device> GetDevices(PayloadBaseDto payload = null)
		{
			// An explicit payload wins. Otherwise the action payload must be a PayloadBaseDto,
			// because `as` gives null for any other type.
			return _deviceService.Get((payload ?? _payload as PayloadBaseDto).DeviceIds, DeviceReadOptions.AllProperties).ToList();
		}
		#endregion

		/// <summary>
		/// Initializiation of any kind happens here before the actual processing and state-machine enqueueing take place.
		/// As the method is called, <see cref="GetDevices(PayloadBaseDto)"/> is available as well.
		/// </summary>
		/// <returns><see cref="List{ProcessorResult}"/> with the results of the processed devices.</returns>
		protected abstract Task<List<ProcessorResult>> Start(); 
	}
}
