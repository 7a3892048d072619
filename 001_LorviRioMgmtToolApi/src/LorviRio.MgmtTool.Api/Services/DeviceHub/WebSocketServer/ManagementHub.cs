/*
 * Routes each WebSocket command that reaches the management hub to one processor, and removes a
 * device's communicator when its socket closes. An incoming frame is parsed and checked against
 * the connection's state. It then goes to a processor chosen by sender type and tag, and that
 * processor's success flag only affects logging. RegisterCommandProcessors must fill the command
 * map before untagged device commands can reach their custom processors; until then those commands
 * go to the sink processor. Hub enablement and processing logging are read from live options on
 * every command.
 */
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.DeviceHub.CommandProcessing;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;

public class ManagementHub : WebSocketHubBase
{
	private readonly IDeviceService _deviceService;
	private readonly CommandResponseProcessor _responseProcessor;
	private readonly ProxyResponseProcessor _proxyResponseProcessor;
	private readonly IRallaRenCommandFactory _commandFactory;
	private readonly IRallaRenCommunicator _communicator;
	private readonly ProxyProcessor _proxyProcessor;
	private readonly SinkProcessor _sinkProcessor;
	private readonly ICommandTagService _commandTagService;
	private readonly IEnumerable<IClientCommandProcessor> _registeredProcessors;
	/// <summary>
	/// Keyed by command; TryAdd keeps the first processor registered for a command and ignores any
	/// later duplicate.
	/// </summary>
	private readonly ConcurrentDictionary<Cmd, IClientCommandProcessor> _commandProcessors = new ConcurrentDictionary<Cmd, IClientCommandProcessor>();
	private readonly IOptionsMonitor<LoggingConfig> _loggingOptionsMonitor;
	private readonly IOptionsMonitor<DeviceManagementConfig> _deviceManagementOptionsMonitor;

	public ManagementHub(
		IWebSocketConnectionManager connectionManager,
		IDeviceService deviceService,
		CommandResponseProcessor commandResponseProcessor,
		IRallaRenCommandFactory commandFactory,
		IRallaRenCommunicator communicator,
		ProxyProcessor proxyProcessor,
		ILogger<ManagementHub> logger,
		ICommandTagService commandTagService,
		ProxyResponseProcessor proxyResponseProcessor,
		SinkProcessor sinkProcessor,
		IEnumerable<IClientCommandProcessor> registeredProcessors,
		IOptionsMonitor<LoggingConfig> loggingOptionsMonitor,
		IOptionsMonitor<DeviceManagementConfig> deviceManagementOptionsMonitor)
		: base(connectionManager, logger)
	{
		_deviceService = deviceService;
		_responseProcessor = commandResponseProcessor;
		_proxyResponseProcessor = proxyResponseProcessor;
		_commandFactory = commandFactory;
		_communicator = communicator;
		_proxyProcessor = proxyProcessor;
		_commandTagService = commandTagService;
		_sinkProcessor = sinkProcessor;
		_registeredProcessors = registeredProcessors;
		_loggingOptionsMonitor = loggingOptionsMonitor;
		_deviceManagementOptionsMonitor = deviceManagementOptionsMonitor;
	}

	public override void RegisterCommandProcessors(IServiceProvider serviceProvider)
	{
		foreach (var command in _registeredProcessors)
			_commandProcessors.TryAdd(command.Command, command);
	}

	/// <summary>
	/// CurrentValue is read on every access, so option changes the monitor picks up apply to the
	/// next command.
	/// </summary>
	private LoggingConfig LoggingConfig => _loggingOptionsMonitor.CurrentValue;
	private ManagementHubConfig ManagementHubConfig => _deviceManagementOptionsMonitor.CurrentValue.ManagementHub;

	public override async Task OnCommandReceived(WebSocket socket, RawResult rawResult,
		ConnectionContext context)
	{
		// When the hub is disabled, the frame is dropped after a warning and nothing is processed
		// or answered.
		if (!ManagementHubConfig.Enabled)
		{
			_logger.LogWarning("Websocket-command received on disabled management-hub (Enable management-hub in application-settings if required)");
			return;
		}

		var isProcessingLoggingEnabled = LoggingConfig.HubProcessing;

		try
		{
			var cmd = _commandFactory.TryParse(rawResult.Data);
			var command = (Cmd)cmd.Command;

			// The connection manager decides whether this command is allowed in the socket's
			// current state; a rejected command is only logged.
			if (!_connectionManager.AcceptClientCommand(socket, command))
			{
				_logger.LogWarning("Command <{cmd}> not accepted in current connection state. (Invalid / Missing CB_ReverseLogin)",
					command);
				return;
			}

			var processor = GetProcessor(socket, cmd);

			var socketId = _connectionManager.GetSocketId(socket);

			string deviceId = null;
			// deviceId stays null when the socket has no device, and null is then passed to the
			// logs and the processor.
			_connectionManager.TryGetDeviceIdOrConnectedDeviceId(socket, out deviceId);

			if (isProcessingLoggingEnabled)
				_logger.LogDebug("/S={serial}/SC={socketId} Processing command <{cmd}> with <{processorName}> ...",
					deviceId, socketId, command, processor.GetType().Name);

			// A false result only produces a warning; there is no retry and nothing is sent back
			// from here.
			var result = await processor.Process(rawResult, cmd, socketId, deviceId);
			if (result)
			{
				if (isProcessingLoggingEnabled)
					_logger.LogDebug("/S={serial}/SC={socketId} Command <{cmd}> successfully processed", deviceId, socketId,
						command);
			}
			else
			{
				_logger.LogWarning("/S={serial}/SC={socketId} Failed to process command <{cmd}>", deviceId, socketId,
					command);
			}

		}
		catch (Exception e)
		{
			// Any exception from parsing onward ends up here, so one bad frame does not end the
			// socket's handling; the log carries the socket's hash code and a rendering of the raw
			// data.
			_logger.LogError(e,
				$"{LogContext.LogPrefix}ws{socket.GetHashCode()} Cannot process rawResult {BinaryHelper.ByteArrayToString(rawResult.Data, 20)}");
		}
	}

	/// <summary>
	/// Picks a processor in a fixed order. Any UI socket goes to the proxy processor whatever the
	/// command. Tagged device frames go to the proxy response processor when their tag's context is
	/// WebUi, otherwise to the command response processor. Untagged frames use the registered
	/// processor for their command, or the sink processor if none is registered.
	/// </summary>
	private ClientCommandProcessorBase GetProcessor(WebSocket socket, RallaRenCommand cmd)
	{
		ClientCommandProcessorBase processor;
		if (_connectionManager.IsCbUi(socket))
		{
			processor = _proxyProcessor;
		}
		else if (cmd.HasTaggedHeader)
		{
			processor = _commandTagService.GetTagContext(cmd.Tag) == TagContext.WebUi
				? _proxyResponseProcessor
				: _responseProcessor;
		}
		else
		{
			processor = _commandProcessors.TryGetValue((Cmd)cmd.Command, out var customProcessor)
				? customProcessor as ClientCommandProcessorBase
				: _sinkProcessor;
		}
		return processor;
	}

	public override async Task OnDisconnected(WebSocket socket)
	{
		// Only device sockets have a communicator to remove; UI sockets go straight to base
		// cleanup.
		var isDevice = !_connectionManager.IsCbUi(socket);

		if (isDevice)
		{
			if (_connectionManager.TryGetDeviceId(socket, out var deviceId))
			{
				var socketId = _connectionManager.GetSocketId(socket);
				var communicatorId = deviceId.ToCommunicatorId(true);

				_logger.LogDebug("/S={serial}/SC={socketId}/COM={communicatorId}/HUB=true Device disconnected from ManagementHub",
					deviceId, socketId, communicatorId);

				// A failed removal is logged as a warning and does not stop the base disconnect
				// handling.
				var removeCommunicatorSuccess = _communicator.RemoveCommunicatorById(communicatorId);
				if (!removeCommunicatorSuccess)
					_logger.LogWarning("/S={serial}/SC={socketId}/COM={communicatorId} Device disconnected from ManagementHub but could not be removed",
						deviceId, socketId, communicatorId);

			}
		}

		// Base cleanup runs for every socket, after any communicator removal.
		await base.OnDisconnected(socket);
	}

	/// <summary>
	/// Login state is taken from the connection manager.
	/// </summary>
	public override bool IsLoggedIn(WebSocket socket) => 
		_connectionManager.IsLoggedIn(socket);
}
