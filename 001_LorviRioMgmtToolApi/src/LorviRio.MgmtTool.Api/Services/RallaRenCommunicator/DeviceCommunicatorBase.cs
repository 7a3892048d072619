using LorviRio.MgmtTool.Api.Extensions;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Shared.Interfaces;
using LorviRio.MgmtTool.Shared.RallaRen;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;
using LorviRio.MgmtTool.Dal.Interfaces;
using System.Net.WebSockets;

namespace LorviRio.MgmtTool.Api.Services.RallaRenCommunicator
{
	/// <summary>
	/// Base class for device communication over RallaRen protocol. Contains methods for sending/receiving RallaRen messages.
	/// Also contains a mechanism to automatically re-open the connection if it was lost.
	/// </summary>
	/// <typeparam name="T">Type if connection resource, e.g. <see cref="System.Net.Sockets.TcpClient"/></typeparam>
	public abstract class DeviceCommunicatorBase<T> : IDeviceCommunicator where T : IDisposable
	{
		/// <summary>
		/// Last time the communicator was used
		/// </summary>
		public DateTime LastUsed { get; set; } = DateTime.UtcNow;

		/// <summary>
		/// Created signaled, so the first caller passes at once. Each WaitOne takes the signal and
		/// each Set lets one waiter through, which keeps commands to the device one at a time.
		/// </summary>
		protected readonly AutoResetEvent _waitHandle = new AutoResetEvent(true);

		protected DeviceCommunicatorBase(ILogger<IDeviceCommunicator> logger, IServiceScopeFactory scopeFactory, Device deviceSnapshot, int timeout)
		{
			// Services resolved from this scope are kept in fields and used for the lifetime of
			// the communicator.
			var scope = scopeFactory.CreateScope();
			_rallaRenCmdFactory = scope.ServiceProvider.GetRequiredService<IRallaRenCommandFactory>();
			_deviceService = scope.ServiceProvider.GetRequiredService<IDeviceService>();
			_cryptoService = scope.ServiceProvider.GetRequiredService<ICryptoService>();
			_rallaRenConfig = scope.ServiceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<RallaRenCommunicatorConfig>>().Value;

			_logger = logger;
			_timeout = timeout;
			_deviceSnapshot = deviceSnapshot;
			_deviceAddress = deviceSnapshot.Address;
		}

		/// <summary>
		/// Returns the current device data.
		/// Devices connected via VZ always use the snapshot. Otherwise the device is read from the database,
		/// falling back to the snapshot if it is not found or its communicator id differs from the snapshot's.
		/// </summary>
		public Device DeviceData
		{
			get
			{
				if (_deviceSnapshot.IsConnectedVZ)
				{
					return _deviceSnapshot;
				}
				var dbDevice = _deviceService.GetUnfiltered(_deviceSnapshot.DeviceId, DeviceReadOptions.ReadOnly);
				if (dbDevice != null)
				{
					// Both ids are built with each device's hub-connection state. If the database
					// record maps to a different communicator id, the snapshot stays authoritative
					// for this communicator.
					var snapshotId = _deviceSnapshot.DeviceId.ToCommunicatorId(_deviceService.IsConnectedToHub(_deviceSnapshot.DeviceId));
					var deviceId = dbDevice.DeviceId.ToCommunicatorId(_deviceService.IsConnectedToHub(dbDevice.DeviceId));
					if (!deviceId.Equals(snapshotId))
					{
						return _deviceSnapshot;
					}
					return dbDevice;
				}
				return _deviceSnapshot;
			}
		}


		public abstract bool IsHubConnection { get; }
		public abstract bool Connected { get; }

		public abstract Task<bool> Connect(CancellationToken cancellationToken, [System.Runtime.CompilerServices.CallerMemberName] string caller = "");
		public abstract Task Disconnect(string? reason = null);

		protected abstract Task SendAsync(byte[] arr, CancellationToken cancellationToken);
		protected abstract Task<int> ReceiveAsync(ArraySegment<byte> arr, CancellationToken cancellationToken, T? socket, RallaRenReceiveContext? dummy);
		protected abstract Task<RawResult> ReceiveCommandResponse(IRallaRenCommandFactory commandFactory, ILogger logger, CancellationToken cancellationToken, string? cmdName, int? tag = null);
		protected abstract Task<CommResults> Login(CancellationToken cancellationToken, string password, int? adminPin, bool includeTag = false);

		protected readonly ILogger<IDeviceCommunicator> _logger;
		protected readonly IRallaRenCommandFactory _rallaRenCmdFactory;
		protected readonly IDeviceService _deviceService;
		protected readonly string _deviceAddress;
		protected readonly Device _deviceSnapshot;
		protected readonly int _timeout;
		protected readonly RallaRenCommunicatorConfig _rallaRenConfig;
		private readonly ICryptoService _cryptoService;

		protected RallaRenCommand? _loginCmd;
		/// <summary>
		/// Commands listed here are sent without waiting for a reply, in addition to any error
		/// reply.
		/// </summary>
		private readonly HashSet<ushort> _fireAndForgetCommands = new() { (ushort)Cmd.CB_RemoteLogin };

		protected int _retryCounter = 1;

		public abstract void Dispose();

		public abstract Task<AccessPermittedResult> EnsureAccessPermitted(CancellationToken cancellationToken, LoginCredentials credentials, bool includeTag = false, bool deviceInStandby = false);

		public abstract Task<bool> IsAdminPinRequired(CancellationToken cancellationToken, bool includeTag = false);

		private bool IsErrorReply(ushort header) 
		{
			// A header above 255 is tagged and the error flag sits in the upper byte. For example,
			// 0x1234 yields error byte 0x12, which is then tested against RallaRenCommand.ERROR.
			if (header > 255)
			{
				var error = (byte)((header & 0xFF00) >> 8);
				return (error & RallaRenCommand.ERROR) != 0; // In tagged commands, the error code is in the upper 8 bits
			}
			// Untagged headers fit in one byte, so the flag is tested directly.
			return (header & RallaRenCommand.ERROR) != 0; // In untagged commands, the error code is in the lower 8 bits
		}

		/// <summary>
		/// Some commands are not reliably acknowledged by the device. Ref: fireAndForgetCommands
		/// </summary>
		private bool ShouldFireAndForget(RallaRenCommand command)
		{
			// Same rule as the public overload, but it reads the error flag and command from the
			// parsed command rather than a raw header.
			return command.IsErrorReply || _fireAndForgetCommands.Contains(command.Command);
		}

		/// <summary>
		/// Some commands are not reliably acknowledged by the device. Ref: fireAndForgetCommands
		/// </summary>
		public virtual bool ShouldFireAndForget(ushort header, ushort command)
		{
			return _fireAndForgetCommands.Contains(command) || IsErrorReply(header);
		}

		/// <summary>
		/// Low level function to send data to the device. 
		/// </summary>
		protected virtual async Task<RawResult> SendAndReceiveData(CancellationToken cancellationToken, string? cmdName, RallaRenCommand cmdToSend, int timeout, bool isRetry)
		{
			await SendAsync(cmdToSend.ToByteArray(), cancellationToken);

			// Fire-and-forget commands report success without reading anything, so no reply is
			// consumed from the connection.
			if (ShouldFireAndForget(cmdToSend))
			{
				//This command is not acknowledged reliably, so we don't wait for ACK
				return new RawResult(true);
			}

			// The tag of the sent command is passed on so the receiver can match the response to
			// this request.
			var result = await ReceiveCommandResponse(_rallaRenCmdFactory, _logger, cancellationToken, cmdName, cmdToSend.GetTag());
			return result;
		}

		/// <summary>
		/// Provides Retries in case a communication error occurs and validates the device response
		/// </summary>
		protected async Task<WPResultRallaRen> SendCmdToDeviceAsync(CancellationToken cancellationToken, string? cmdName, RallaRenCommand cmdToSend, int timeout, bool isRetry)
		{
			var unique = Guid.NewGuid().ToString();
			var functionName = $"SendCmdToDeviceAsync({_deviceSnapshot.SerialNumber}, {cmdName}, {isRetry}) - {unique}";
			var result = new WPResultRallaRen();
			// Serialize device access to prevent parallel command flooding of the device.
			// Device communication is synchronous and can only handle one command per time
			_logger.LogTrace($"SendCmdToDeviceAsync <{unique}/{_deviceSnapshot.SerialNumber}/{cmdName}> WaitOneAsync");
			// The result is only logged. The finally below sets the handle whether or not the wait
			// succeeded.
			var waitHandleSet = await _waitHandle.WaitOneAsync(cancellationToken);
			_logger.LogTrace($"SendCmdToDeviceAsync <{unique}/{_deviceSnapshot.SerialNumber}/{cmdName}> WaitOneAsync proceeds <{waitHandleSet}>");

			try
			{
				LastUsed = DateTime.UtcNow;
				if (!Connected && !await Connect(cancellationToken))
				{
					_logger.LogError(functionName + ": Opening connection failed -> Abort");
					result.CommResult = CommResults.ConnectionFailed;
					return result;
				}

				RawResult rawResult;
				try
				{
					// Send the command and wait for the acknowledgment
					rawResult = await SendAndReceiveData(cancellationToken, cmdName, cmdToSend, timeout, isRetry);
					if (!rawResult.Success)
					{
						if (isRetry)
						{
							_logger.LogError($"{functionName}: Failed to send command/receive reply, already retried -> Cancelled! ({_deviceSnapshot?.CurrentStates?.ConnectionState} / {_deviceSnapshot?.CurrentStates?.OperatingState})");
							result.CommResult = CommResults.ConnectionFailed;
						}
						else
						{
							_logger.LogError($"{functionName}: Failed to send command/receive reply -> Retry! ({_deviceSnapshot?.CurrentStates?.ConnectionState} / {_deviceSnapshot?.CurrentStates?.OperatingState})");
							await Disconnect("Failed to send/receive command " + cmdName + " for device " + _deviceSnapshot.SerialNumber);
							using var cts = new CancellationTokenSource(timeout);
							_logger.LogTrace($"SendCmdToDeviceAsync <{unique}/{_deviceSnapshot.SerialNumber}/{cmdName}> WaitOneAsync set after !success");
							// Released before the nested retry for the same reason: the retry
							// calls WaitOneAsync again and would otherwise block on the handle
							// this call still holds. Disconnecting first makes the retry's
							// Connected check open a fresh connection.
							_waitHandle.Set();
							// The retry runs under its own token that cancels after timeout
							// milliseconds, not under the caller's token. Passing isRetry: true
							// limits this path to a single extra attempt.
							result = await SendCmdToDeviceAsync(cts.Token, cmdName, cmdToSend, timeout, isRetry: true);
						}
						// Returning from inside the try skips HandleCmdResult. A failed send is
						// never checked for device error codes.
						return result;
					}

					// command send and arrived at device. Check if there is the actual direct answer to request (e.g. get_power)
					if (ShouldFireAndForget(cmdToSend))
					{
						//This command is not acknowledged reliably, so we don't wait for ACK
						return result;
					}
					// TryParse returns null when the raw data cannot be parsed, which is reported
					// below as CommunicationError.
					result.Reply = _rallaRenCmdFactory.TryParse(rawResult.Data, true);

					if (result.Reply == null)
					{
						result.CommResult = CommResults.CommunicationError;
						return result;
					}
				}
				catch (Exception ex)
				{
					// RallaRen.ParseCommunicationReply can also throw an exception if the ACK is invalid
					if (isRetry)
					{
						_logger.LogError($"{functionName}: Unable to receive command acknowledge, already retried -> Cancelled! ({_deviceSnapshot?.CurrentStates?.ConnectionState} / {_deviceSnapshot?.CurrentStates?.OperatingState})");
						result.CommResult = CommResults.ConnectionFailed;
					}
					else
					{
						_logger.LogError($"{functionName}: Unable to receive command acknowledge -> Retry! ({_deviceSnapshot?.CurrentStates?.ConnectionState} / {_deviceSnapshot?.CurrentStates?.OperatingState}) \n{ex}");
						await Disconnect("Unexpected error occured on command " + cmdName + " for device " + _deviceSnapshot.SerialNumber);
						using var cts = new CancellationTokenSource(timeout);
						_logger.LogTrace($"SendCmdToDeviceAsync <{unique}/{_deviceSnapshot.SerialNumber}/{cmdName}> WaitOneAsync set from exception");
						_waitHandle.Set();
						result = await SendCmdToDeviceAsync(cts.Token, cmdName, cmdToSend, timeout, isRetry: true);
					}
					return result;
				}
			}
			finally
			{
				_logger.LogTrace($"SendCmdToDeviceAsync <{unique}/{_deviceSnapshot.SerialNumber}/{cmdName}> WaitOneAsync set");
				// The handle is released here, before HandleCmdResult runs, because that method
				// may recursively call SendCmdToDeviceAsync for a login or a retry. That nested
				// call must be able to take the handle, or it would wait on itself.
				_waitHandle.Set();
			}

			// Check reply
			return await HandleCmdResult(cancellationToken, cmdName, cmdToSend, timeout, isRetry, result);
		}

		/// <summary>
		/// Provides Retries in case a common error occurs and validates the device result
		/// </summary>
		private async Task<WPResultRallaRen> HandleCmdResult(CancellationToken cancellationToken, string? cmdName, RallaRenCommand cmdToSend, int timeout, bool isRetry, WPResultRallaRen cmdResult)
		{
			var functionName = $"HandleCmdResult(/S={_deviceSnapshot.SerialNumber}, {cmdName})";
			// Reply is non-null here: SendCmdToDeviceAsync returns early when it is null or when
			// the command is fire-and-forget.
			if (cmdResult.Reply!.IsErrorReply)
			{
				// The device returned an error (0x00C0) \o/, the reply was received in a valid structure however the content
				switch (cmdResult.Reply.ErrorCode)
				{
					case RallaRenErrors.WPE_uC_TIMEOUT:
						// Device busy, retry
						if (cmdResult.Reply.Command == 0xFF)
						{
							// _retryCounter is an instance field starting at 1, so at most two
							// extra sends happen (1 -> 2 -> 3). It is reset to 1 only when the
							// limit is reached, so the count carries over between commands on this
							// communicator.
							if (_retryCounter < 3)
							{
								_logger.LogWarning($"{functionName}: Received uC timeout, retry ({_retryCounter})...");
								_retryCounter++;
								return await SendCmdToDeviceAsync(cancellationToken, cmdName, cmdToSend, timeout, isRetry);
							}

							_retryCounter = 1;
						}
						// Once the limit is reached, or when the reply command is not 0xFF, the
						// timeout is treated as any other error reply.
						goto default;

					case RallaRenErrors.WPE_NO_AUTH:
						//Execute Login
						var commandForLoginErr = DeviceData.IsCB ? (ushort)Cmd.CB_Login : (ushort)Cmd.VZ_Login;
						// An auth error on the login command itself is returned directly.
						// Answering it with another login would loop.
						if (cmdResult.Reply.Command == commandForLoginErr)
						{
							_logger.LogWarning($"{functionName}: Login command failed -> {cmdResult.Reply.ErrorCode}");
							cmdResult.CommResult = CommResults.DeviceNotLoggedIn;
							return cmdResult;
						}
						if (_loginCmd != null)
						{

							//logged in but report error -> try again AuthenticationReq
							_logger.LogError($"{functionName}: {cmdResult.Reply.ErrorCode} but already logged in -> Sending authentication again");

							// The stored login command is resent with the communicator's default
							// _timeout, not the timeout of the command being retried.
							cmdResult = await SendCmdToDeviceAsync(cancellationToken, "Set_Login", _loginCmd, _timeout, isRetry: false);

							if (cmdResult.CommResult == CommResults.Success)
							{
								return await SendCmdToDeviceAsync(cancellationToken, cmdName, cmdToSend, timeout, isRetry);
							}

							// couldn't login again using AuthenticationReq -> get the device in the professional mode
							_logger.LogWarning($"{functionName}:{cmdResult.Reply.ErrorCode}, already logged in but authentication was rejected -> Execute Login");
							var resultCodeLoginAgain = await LoginWithPersistedPassword(cancellationToken, null, cmdToSend.HasTaggedHeader);
							if (resultCodeLoginAgain == CommResults.Success)
							{
								return await SendCmdToDeviceAsync(cancellationToken, cmdName, cmdToSend, timeout, isRetry);
							}

							_logger.LogError($"{functionName}: {cmdResult.Reply.ErrorCode} but new authentication request has failed or was aborted -> Command was not sent");
							cmdResult.CommResult = CommResults.AccessDenied;
							return cmdResult;
						}


						//not logged in 
						_logger.LogWarning($"{functionName}: {cmdResult.Reply.ErrorCode} but not logged in -> Execute Login");

						var resultCode = await LoginWithPersistedPassword(cancellationToken, null, cmdToSend.HasTaggedHeader);
						if (resultCode != CommResults.Success)
						{
							_logger.LogError($"{functionName}: {cmdResult.Reply.ErrorCode} but new authentication request has failed or was aborted -> Command was not sent");
							cmdResult.CommResult = CommResults.DeviceNotLoggedIn;
							return cmdResult;
						}

						return await SendCmdToDeviceAsync(cancellationToken, cmdName, cmdToSend, timeout, isRetry);

					case RallaRenErrors.WPE_CMD_UNREACHABLE:
						_logger.LogWarning($"{functionName}: {cmdResult.Reply.ErrorCode} -> Command was not sent");
						cmdResult.CommResult = CommResults.CommandUnreachable;
						return cmdResult;

					case RallaRenErrors.WPE_NOT_ALLOWED:
						_logger.LogWarning($"{functionName}: {cmdResult.Reply.ErrorCode}");
						var cmd = (ushort)(cmdResult.Reply.Command);
						// A login command that is not allowed becomes AccessDenied. Any other
						// command gets one login with the persisted password before it is resent.
						if (cmd != (ushort)Cmd.CB_Login && cmd != (ushort)Cmd.VZ2_LoginLevel)
						{
							//not login error but fallback retry login

							var result = await LoginWithPersistedPassword(cancellationToken, null, cmdToSend.HasTaggedHeader);
							if (result != CommResults.Success)
							{
								_logger.LogInformation(functionName + ": Login failed or was aborted -> Command was not sent");
								cmdResult.CommResult = CommResults.DeviceNotLoggedIn;
								return cmdResult;
							}

							// got logged in, retry command
							return await SendCmdToDeviceAsync(cancellationToken, cmdName, cmdToSend, timeout, isRetry);
						}
						else
						{
							cmdResult.CommResult = CommResults.AccessDenied;
							return cmdResult;
						}


					case RallaRenErrors.WPE_OPERATION_FAILED:
						_logger.LogInformation($"{functionName}: {cmdResult.Reply.ErrorCode} in progress -> Command was not executed");
						cmdResult.CommResult = CommResults.Busy;
						return cmdResult;

					default:
						_logger.LogWarning($"{functionName}: Sent: {cmdToSend}, raw={BinaryHelper.ByteArrayToString(cmdToSend.ToByteArray(), 80)}");
						_logger.LogError($"{functionName}: Received an error as acknowledge ({cmdResult.Reply}, {cmdResult.Reply.ErrorCode})");
						cmdResult.CommResult = CommResults.CommunicationError;
						return cmdResult;
				}
			}

			// The lock was already released in the finally above, so unlike the retries in
			// SendCmdToDeviceAsync, this path does not call Set before the nested send.
			if (cmdToSend.Command != cmdResult.Reply.Command)
			{
				// Incorrect reply (this we don't get from lower abstraction layers)
				if (isRetry)
				{

					// retries for tagged commands
					if (cmdToSend.Is2ByteCommand)
					{
						_logger.LogError($"{functionName}: Acknowledge doesn't match (Sent: 0x{cmdToSend.Command:X4}, Received: 0x{cmdResult.Reply.Command:X4}), already retried -> Cancelled!");
					}
					else
					{
						_logger.LogError($"{functionName}: Acknowledge doesn't match (Sent: 0x{cmdToSend.Command:X2}, Received: 0x{cmdResult.Reply.Command:X2}), already retried -> Cancelled!");
					}

					cmdResult.CommResult = CommResults.CommunicationError;
				}
				else
				{
					// retrie Communication error would hint towards issues within communication, while the device response is rather an application error instead
					if (cmdToSend.Is2ByteCommand)
					{
						_logger.LogError($"{functionName}: Acknowledge doesn't match (Sent: 0x{cmdToSend.Command:X4}, Received: 0x{cmdResult.Reply.Command:X4}) -> Retry!");
					}
					else
					{
						_logger.LogError($"{functionName}: Acknowledge doesn't match (Sent: 0x{cmdToSend.Command:X2}, Received: 0x{cmdResult.Reply.Command:X2}) -> Retry!");
					}

					await Disconnect("Acknowledge doesn't match on command " + cmdName + " for device " + _deviceSnapshot.SerialNumber);
					using var cts = new CancellationTokenSource(timeout);
					cmdResult = await SendCmdToDeviceAsync(cts.Token, cmdName, cmdToSend, timeout, isRetry: true);
				}
				return cmdResult;
			}

			// Success is set only when the reply is not an error and echoes the sent command.
			cmdResult.CommResult = CommResults.Success;
			return cmdResult;
		}

		/// <summary>
		/// Sends a command to the device without parameters. 
		/// The command parameters will be encrypted for commands that are tagged as Encrypted in <see cref="RallaRenTable"/>
		/// </summary>
		public async Task<CommResults> SendCmdAsync(CancellationToken cancellationToken, ushort header, ushort command, string cmdName, int? timeout = null, byte[]? sessionId = null)
		{
			var functionName = $"SendCmdAsync(/S=" + _deviceSnapshot.SerialNumber + ")";

			var cmd = _rallaRenCmdFactory.Create(header, command, sessionId);

			// A null timeout falls back to the timeout given at construction.
			var result = timeout.HasValue ? await SendCmdToDeviceAsync(cancellationToken, cmdName, cmd, timeout.Value, isRetry: false) : await SendCmdToDeviceAsync(cancellationToken, cmdName, cmd, _timeout, isRetry: false);
			if (result.CommResult == CommResults.Success)
			{
				// A command without a result must be acknowledged with zero parameters. Anything
				// else is treated as a communication error.
				if (result.Reply!.ParamLength != 0)
				{
					_logger.LogError($"{functionName}: {cmdName} failed, invalid parameter length received ({result.Reply.ParamLength} <> 0)");
					return CommResults.CommunicationError;
				}
				_logger.LogDebug(functionName + ": " + cmdName + " sent");
			}
			return result.CommResult;
		}

		/// <summary>
		/// Sends a command to the device with no parameters and expects a reply. 
		/// The command parameters will be encrypted for commands that are tagged as Encrypted in <see cref="RallaRenTable"/>
		/// </summary>
		public async Task<WPResult<R>> SendCmdAsync<R>(CancellationToken cancellationToken, ushort header, ushort command, string cmdName, int? timeout = null, byte[]? tag = null)
		{
			var functionName = $"SendCmdAsync<{typeof(R).Name}>(/S=" + _deviceSnapshot.SerialNumber + ")";
			var cmd = _rallaRenCmdFactory.Create(header, command, tag);

			var result = timeout.HasValue ? await SendCmdToDeviceAsync(cancellationToken, cmdName, cmd, timeout.Value, isRetry: false) : await SendCmdToDeviceAsync(cancellationToken, cmdName, cmd, _timeout, isRetry: false);
			// Here the opposite holds: a successful reply with no parameters carries nothing to
			// convert, so it is reported as CommunicationError with a default Result.
			if (result.CommResult == CommResults.Success && result.Reply!.ParamLength == 0)
			{
				_logger.LogError($"{functionName}: {cmdName} failed, invalid parameter length received ({result.Reply.ParamLength})");
				return new WPResult<R>()
				{
					Result = default!,
					Reply = result.Reply?.ErrorCode ?? RallaRenErrors.WPE_NOT_EXECUTED,
					CommResult = CommResults.CommunicationError
				};
			}

			return new WPResult<R>()
			{
				Result = result.CommResult == CommResults.Success ? result.Reply!.ConvertTo<R>()! : default!,
				Reply = result.Reply?.ErrorCode ?? RallaRenErrors.WPE_NOT_EXECUTED,
				CommResult = result.CommResult
			};
		}


		/// <summary>
		/// Sends a command to the device with parameters. 
		/// The command parameters will be encrypted for commands that are tagged as Encrypted in <see cref="RallaRenTable"/>
		/// </summary>
		public async Task<CommResults> SendCmdAsync<P>(CancellationToken cancellationToken, ushort header, ushort command, string cmdName, P param, int? timeout = null, byte[]? tag = null)
		{
			var functionName = $"SendCmdAsync(/S=" + _deviceSnapshot.SerialNumber + ")";

			var cmd = _rallaRenCmdFactory.Create(header, command, param, tag);

			var result = timeout.HasValue ? await SendCmdToDeviceAsync(cancellationToken, cmdName, cmd, timeout.Value, isRetry: false) : await SendCmdToDeviceAsync(cancellationToken, cmdName, cmd, _timeout, isRetry: false);
			if (result.CommResult == CommResults.Success)
			{
				// Fire-and-forget commands succeed with no Reply, so the null check keeps them
				// counted as sent.
				if (result.Reply != null && result.Reply.ParamLength != 0)
				{
					_logger.LogError($"{functionName}: {cmdName} failed, invalid parameter length received ({result.Reply.ParamLength} <> 0)");
					return CommResults.CommunicationError;
				}

				_logger.LogDebug(functionName + ": " + cmdName + " sent");
			}
			return result.CommResult;
		}

		/// <summary>
		/// Sends a command to the device with parameters and expects a reply.
		/// The command parameters will be encrypted for commands that are tagged as Encrypted in <see cref="RallaRenTable"/>
		/// </summary>
		/// <param name="param">Parameters that shall be sent</param>
		public async Task<WPResult<R>> SendCmdAsync<P, R>(CancellationToken cancellationToken, ushort header, ushort command, string cmdName, P param, int? timeout = null, byte[]? tag = null)
		{
			var functionName = $"SendCmdAsync<{typeof(R).Name}>(/S=" + _deviceSnapshot.SerialNumber + ")";

			var cmd = _rallaRenCmdFactory.Create(header, command, param, tag);

			var result = timeout.HasValue ? await SendCmdToDeviceAsync(cancellationToken, cmdName, cmd, timeout.Value, isRetry: false) : await SendCmdToDeviceAsync(cancellationToken, cmdName, cmd, _timeout, isRetry: false);
			if (result.CommResult == CommResults.Success && result.Reply!.ParamLength == 0)
			{
				_logger.LogError($"{functionName}: {cmdName} failed, invalid parameter length received ({result.Reply.ParamLength})");
				return new WPResult<R>()
				{
					Result = default!,
					Reply = result.Reply?.ErrorCode ?? RallaRenErrors.WPE_NOT_EXECUTED,
					CommResult = CommResults.CommunicationError
				};
			}

			return new WPResult<R>()
			{
				Result = result.CommResult == CommResults.Success ? result.Reply!.ConvertTo<R>()! : default!,
				Reply = result.Reply?.ErrorCode ?? RallaRenErrors.WPE_NOT_EXECUTED,
				CommResult = result.CommResult
			};
		}

		/// <summary>
		/// Sends a command to the device with parameters and expects a reply of two values: the first byte and the rest.
		/// </summary>
		public async Task<WPResult<R, V>> SendCmdAsync<P, R, V>(CancellationToken cancellationToken, ushort header, ushort command, string cmdName, P param, int? timeout = null, byte[]? tag = null)
		{
			var cmd = _rallaRenCmdFactory.Create(header, command, param, tag);

			var result = await SendCmdToDeviceAsync(cancellationToken, cmdName, cmd, timeout ?? _timeout, isRetry: false);
			// Same zero-length rule as the other reply-expecting overloads, folded into one
			// expression.
			var commResult = result.CommResult == CommResults.Success && result.Reply!.ParamLength == 0 ? CommResults.CommunicationError : result.CommResult;
			// Conversion only runs on success. Otherwise both values keep their defaults.
			var (value, extraValue) = commResult == CommResults.Success ? result.Reply!.ConvertTo<R, V>() : default;

			return new WPResult<R, V>()
			{
				Result = value,
				ExtraResult = extraValue,
				Reply = result.Reply?.ErrorCode ?? RallaRenErrors.WPE_NOT_EXECUTED,
				CommResult = commResult
			};
		}

		protected async Task<AccessPermittedResult> TryLogin(LoginCredentials credentials, CancellationToken cancellationToken, bool includeTag = false)
		{
			try
			{
				CommResults? result = null;
				if (!string.IsNullOrEmpty(credentials?.Password))
				{
					result = await Login(cancellationToken, credentials.Password, credentials.AdminPin, includeTag);
				}

				// Order of attempts: the supplied password, then the persisted password when no
				// password was given or the fallback flag is set, then the literal default
				// password under its own flag. Each step runs only if the previous one did not
				// succeed.
				if (result == null || (result != CommResults.Success && credentials!.WithPersistedPasswordFallback))
				{
					result = await LoginWithPersistedPassword(cancellationToken, credentials?.AdminPin, includeTag);
				}

				if (result == null || (result != CommResults.Success && credentials!.WithDefaultPasswordFallback))
				{
					result = await Login(cancellationToken, "Password", credentials?.AdminPin, includeTag);
				}

				if (result.HasValue)
				{
					switch (result.Value)
					{
						case CommResults.Success:
							return AccessPermittedResult.Granted;
						case CommResults.ConnectionFailed:
							return AccessPermittedResult.ConnectionFailed;
						case CommResults.CommunicationError:
							return AccessPermittedResult.CommunicationError;
						case CommResults.CommandUnreachable:
						case CommResults.CommandNotSupported:
							return AccessPermittedResult.Denied_SIPActive;
					}
				}

				// Results not mapped above, such as DeviceNotLoggedIn or AccessDenied, become
				// Denied_AdminPINRequired when an admin PIN was supplied, and Denied otherwise.
				return credentials!.AdminPin != null ? AccessPermittedResult.Denied_AdminPINRequired : AccessPermittedResult.Denied;
			}
			catch
			{
				// Any exception during login, including connection errors, is reported as Denied.
				return AccessPermittedResult.Denied;
			}

		}

		protected async Task<CommResults> LoginWithPersistedPassword(CancellationToken cancellationToken, int? adminPin, bool includeTag = false)
		{
			var password = DeviceData.Password;
			// Without a stored password nothing is sent to the device.
			if (string.IsNullOrEmpty(password))
			{
				return CommResults.DeviceNotLoggedIn;
			}

			// The stored password is encrypted and is decrypted just before login.
			var result = await Login(cancellationToken, _cryptoService.Decrypt(password), adminPin, includeTag);
			return result;
		}
	}
}
