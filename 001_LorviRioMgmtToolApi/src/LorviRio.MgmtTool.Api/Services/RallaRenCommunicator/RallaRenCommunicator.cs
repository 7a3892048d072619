/*
 * Keeps a pool of device communicators keyed by a communicator id built from the device id, its
 * hub connection state and its VZ connection flag, and creates and connects them on demand for
 * each command. The public send and access methods all go through
 * GetConnectedDeviceCommunicatorAsync, then forward to the communicator; for commands that expect
 * a reply, a hub-connected device also gets a command tag and a flagged header. Two paths shrink
 * the pool: a timer disposes idle non-hub communicators, and a device-change subscription set up
 * in Init disposes communicators whose VZ connection changed. Init must run before any send,
 * because the device service is only set there.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api;
using LorviRio.MgmtTool.Api.Services.DeviceHub;
using LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.RallaRen;
using LorviRio.MgmtTool.Shared.Configuration;
using System.Linq;
using System.Collections.Generic;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;

namespace LorviRio.MgmtTool.Api.Services.RallaRenCommunicator
{
	public class RallaRenCommunicator : MtBaseService, IRallaRenCommunicator, IDisposable
	{
		/// <summary>
		/// Shared by the timer callback, the device-change callback and request threads, so all
		/// access goes through the concurrent dictionary's atomic operations.
		/// </summary>
		private readonly ConcurrentDictionary<string, IDeviceCommunicator> _connections = new ConcurrentDictionary<string, IDeviceCommunicator>();
        private readonly RallaRenCommunicatorConfig _config;
		private readonly Timer _timer;
		private readonly IDeviceCommunicatorFactory _devCommFactory;
        private readonly ICommandTagService _commandTagService;
        /// <summary>
        /// Null until Init is called; the communicator id and the command tag both depend on it.
        /// </summary>
        private IDeviceService _deviceService;

        public RallaRenCommunicator(ILogger<RallaRenCommunicator> logger, IOptions<RallaRenCommunicatorConfig> rallaRenCommOptions, IDeviceCommunicatorFactory devCommFactory, ICommandTagService commandTagService) : base(logger)
		{
			_config = rallaRenCommOptions.Value;
			_devCommFactory = devCommFactory;
            _commandTagService = commandTagService;

            _logger.LogInformation($"Automatic device connection cleanup is starting with {_config.CleanupCycleSeconds}sec cycle time");

			// The first cleanup runs one full cycle after construction and then repeats every
			// cycle on a thread-pool thread, concurrently with requests.
			_timer = new Timer(DoWork, null, TimeSpan.FromSeconds(_config.CleanupCycleSeconds), TimeSpan.FromSeconds(_config.CleanupCycleSeconds));
        }

        public void Init(IDeviceService deviceService)
        {
            _logger.LogTrace($"DeviceCacheHashCode: {deviceService.GetHashCode()}");
            _deviceService = deviceService;

            deviceService.SubscribeDeviceChanges(nameof(RallaRenCommunicator), (obj) =>
            {
                // Declared outside the try so the error log can name the communicator being
                // handled; an exception stops processing of the rest of that batch.
                string key = null;
                try
                {
                    // Falls back to OldDevice when the mutation carries no current Device.
                    var devices = obj.Where(x => x.MutationCode == DeviceMutationCode.VzConnectionChanged).Select(x => x.Device ?? x.OldDevice);
                    foreach (var d in devices)
                    {
                        // Rebuilds the id the same way GetConnectedDeviceCommunicatorAsync does,
                        // using the hub state at this moment.
                        key = WebSocketManagerExtensions.ToCommunicatorId(d.DeviceId, _deviceService.IsConnectedToHub(d.DeviceId), d.IsConnectedVZ);
                        if (_connections.TryGetValue(key, out var connection))
                        {
                            DisposeConnection(key, connection);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error disposing {nameof(RallaRenCommunicator)} <{key}>");
                }
            }, null);
        }

        public void Dispose()
        {
            _logger.LogInformation($"Dispose: Automatic device connection cleanup is stopping");
            //Stop the timer
            _timer?.Change(-1, 0);
            _timer?.Dispose();

            //Disconnect the communicators if they are still open
            foreach (var keyValue in _connections)
            {
                // Only open communicators are disconnected; closed ones are simply dropped by the
                // Clear below.
                if (keyValue.Value.Connected)
                {
                    keyValue.Value.Disconnect(null);
                }
            }
            _connections.Clear();
        }

        private void DoWork(object state)
		{
			try
			{
				var cleanupCounter = 0;
				//Use one time stamp for iterating over the devices!
				var currentTimeStamp = DateTime.UtcNow;
				// With AllowedInactivitySeconds = 300, a communicator last used 301 seconds before
				// the stamp is closed, while one used exactly 300 seconds before is kept, because
				// the comparison is strict.
				var timespan = TimeSpan.FromSeconds(_config.AllowedInactivitySeconds);

				if (_connections.Count > 0)
				{
					// Hub connections are never expired here. Removing entries during this
					// enumeration is allowed by ConcurrentDictionary and does not throw.
					foreach (var connection in _connections.Where(x => !x.Value.IsHubConnection))
					{
						//Disconnect if the DeviceCommunicator is idling for more than X time!
						if (currentTimeStamp - connection.Value.LastUsed > timespan)
						{
							DisposeConnection(connection.Key, connection.Value);
							cleanupCounter++;
						}
					}

					// The second number is counted after the removals and includes hub
					// connections.
					_logger.LogDebug($"Automatic device connection cleanup executed: {cleanupCounter}/{_connections.Count} (closed/still open)");
				}
			}
			catch (Exception ex)
			{
				// Keeps an exception from escaping the timer callback, where it would be unhandled
				// on a thread-pool thread.
				_logger.LogError(ex, "Error at cleanup");
			}
        }

        /// <summary>
        /// Disconnects before removing, so a communicator is never left open outside the pool; the
        /// TryRemove result is ignored, so removing an id twice does nothing more.
        /// </summary>
        private void DisposeConnection(string key, IDeviceCommunicator connection, string reason = null)
        {
            connection.Disconnect(reason);

            _logger.LogWarning($"SocketDebug: /S={key}, HashCode: {GetHashCode()}: TryRemove");

            _connections.TryRemove(key, out var value);
        }
        /// <summary>
        /// Returns a connected communicator or null. An existing but closed one gets one reconnect
        /// attempt; if that fails it is disposed, so the next call creates a fresh one instead of
        /// reusing it. A new one is added to the pool only after a successful Connect, and a null
        /// from the factory yields null.
        /// </summary>
        private async Task<IDeviceCommunicator> GetConnectedDeviceCommunicatorAsync(CancellationToken cancellationToken, Device device)
		{
			var connHub = _deviceService.IsConnectedToHub(device.DeviceId);
			var communicatorId = device.DeviceId.ToCommunicatorId(connHub, device.IsConnectedVZ);

            _logger.LogTrace($"SocketDebug: /S={device.DeviceId}/COM={communicatorId}/HUB={connHub}, HashCode: {GetHashCode()}: GetConnectedDeviceCommunicatorAsync");

            if (_connections.TryGetValue(communicatorId, out var communicator))
			{
				if (communicator.Connected)
					return communicator;

                var wasSuccessfull = await communicator.Connect(cancellationToken, nameof(GetConnectedDeviceCommunicatorAsync));
				if (wasSuccessfull)
                    return communicator;

                DisposeConnection(communicatorId, communicator, "Wait for device to reconnect again");
			}
			else
			{
				communicator = _devCommFactory.Create(device, _config.DefaultTimeout);

				if (communicator != null && await communicator.Connect(cancellationToken, nameof(GetConnectedDeviceCommunicatorAsync)))
				{
					_connections.TryAdd(communicatorId, communicator);

					return communicator;
				}
			}
			return null;
		}

        /// <summary>
        /// Only devices connected through the hub get a tag; any other device yields null.
        /// </summary>
        private byte[] GetCommandTag(Device dev) 
        { 
            if (_deviceService.IsConnectedToHub(dev.DeviceId)) 
            { 
                return _commandTagService.CreateTag(TagContext.Default); 
            } 
            return null; 
        } 
        
        /// <summary>
        /// Both values are passed by ref so the caller sends the adjusted header and tag.
        /// Fire-and-forget commands keep their header and a null tag.
        /// </summary>
        private void ApplyHeaderTag(Device dev, ref ushort header, ushort command, IDeviceCommunicator communicator, ref byte[] cmdTag) 
        { 
            if (!communicator.ShouldFireAndForget(header, command)) 
            { 
                cmdTag = GetCommandTag(dev); 
                // Example: header 0x02 is one byte and becomes 0x12; header 0x0102 is extended and
                // becomes 0x1102, because 0x10 is shifted to the high byte.
                bool isExtendedHeader = (header > 0xFF); 
                header = cmdTag != null ? (ushort)(header + (0x10 << (isExtendedHeader ? 8 : 0))) : header; 
            } 
        } 
        /// <summary>
        /// Returns ProcessingError without sending when no connected communicator can be obtained.
        /// </summary>
        public async Task<CommResults> SendCmdAsync(CancellationToken cancellationToken, Device dev, ushort header, ushort command, string cmdName, int? timeout = null) 
        { 
            if (await GetConnectedDeviceCommunicatorAsync(cancellationToken, dev) is IDeviceCommunicator communicator) 
            { 
                byte[] tag = null; 
                ApplyHeaderTag(dev, ref header, command, communicator, ref tag); 
                return await communicator.SendCmdAsync(cancellationToken, header, command, cmdName, timeout, tag); 
            } 
            return CommResults.ProcessingError; 
        } 
         
        /// <summary>
        /// Typed-reply variant; without a communicator the result carries only ProcessingError and
        /// a default value.
        /// </summary>
        public async Task<WPResult<R>> SendCmdAsync<R>(CancellationToken cancellationToken, Device dev, ushort header, ushort command, string cmdName, int? timeout = null) 
        { 
            if (await GetConnectedDeviceCommunicatorAsync(cancellationToken, dev) is IDeviceCommunicator communicator) 
            { 
                byte[] tag = null; 
                ApplyHeaderTag(dev, ref header, command, communicator, ref tag); 
                return await communicator.SendCmdAsync<R>(cancellationToken, header, command, cmdName, timeout, tag); 
            } 
            return new WPResult<R>() { CommResult = CommResults.ProcessingError }; 
        } 
         
        /// <summary>
        /// Sends param with the command and reports only the communication result.
        /// </summary>
        public async Task<CommResults> SendCmdAsync<P>(CancellationToken cancellationToken, Device dev, ushort header, ushort command, string cmdName, P param, int? timeout = null) 
        { 
            if (await GetConnectedDeviceCommunicatorAsync(cancellationToken, dev) is IDeviceCommunicator communicator) 
            { 
                byte[] tag = null; 
                ApplyHeaderTag(dev, ref header, command, communicator, ref tag); 
                return await communicator.SendCmdAsync(cancellationToken, header, command, cmdName, param, timeout, tag); 
            } 
            return CommResults.ProcessingError; 
        } 
         
        /// <summary>
        /// Sends param and expects a typed reply, with the same tagging and failure result as the
        /// other overloads.
        /// </summary>
        public async Task<WPResult<R>> SendCmdAsync<P, R>(CancellationToken cancellationToken, Device dev, ushort header, ushort command, string cmdName, P param, int? timeout = null) 
        { 
            if (await GetConnectedDeviceCommunicatorAsync(cancellationToken, dev) is IDeviceCommunicator communicator) 
            { 
                byte[] tag = null; 
                ApplyHeaderTag(dev, ref header, command, communicator, ref tag); 
                return await communicator.SendCmdAsync<P, R>(cancellationToken, header, command, cmdName, param, timeout, tag); 
            } 
            return new WPResult<R>() { CommResult = CommResults.ProcessingError }; 
        }

        /// <summary>
        /// Same pattern with a two-type-argument result.
        /// </summary>
        public async Task<WPResult<R, V>> SendCmdAsync<P, R, V>(CancellationToken cancellationToken, Device dev, ushort header, ushort command, string cmdName, P param, int? timeout = null)
        {
            if (await GetConnectedDeviceCommunicatorAsync(cancellationToken, dev) is IDeviceCommunicator communicator)
            {
                byte[] tag = null;
                ApplyHeaderTag(dev, ref header, command, communicator, ref tag);
                return await communicator.SendCmdAsync<P, R, V>(cancellationToken, header, command, cmdName, param, timeout, tag);
            }
            return new WPResult<R, V>() { CommResult = CommResults.ProcessingError };
        }
        /// <summary>
        /// Passes whether the device is in Kiosk operating state to the communicator's access
        /// check.
        /// </summary>
        public async Task<AccessPermittedResult> EnsureAccessPermitted(CancellationToken cancellationToken, Device dev, LoginCredentials credentials)
        {
            try
            {
                if (await GetConnectedDeviceCommunicatorAsync(cancellationToken, dev) is IDeviceCommunicator communicator)
                {
                    var accessPermittedResult = await communicator.EnsureAccessPermitted(cancellationToken, credentials, dev.IsMgmtHubDevice, dev.CurrentStates.OperatingState== OperatingState.Kiosk);
                    // Logs at Trace when access is granted and at Information for any other
                    // result.
                    _logger.Log(accessPermittedResult == AccessPermittedResult.Granted ? LogLevel.Trace : LogLevel.Information, "/S={serial} EnsureAccessPermitted={accessPermissionResult}, no communicator!", dev.SerialNumber, accessPermittedResult);
                    return accessPermittedResult;
                }

                _logger.LogInformation("/S={serial} EnsureAccessPermitted=false, no communicator!", dev.SerialNumber);
                return AccessPermittedResult.ConnectionFailed;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // Cryptographic failures reach the caller unchanged; every other exception becomes
                // ConnectionFailed.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "/S={serial} " + "Failed to check access permission for device " + dev.Address, dev.SerialNumber);
                return AccessPermittedResult.ConnectionFailed;
            }
        }
        /// <summary>
        /// No communicator and any exception both yield false.
        /// </summary>
        public async Task<bool> IsAdminPinRequired(CancellationToken cancellationToken, Device dev)
        {
            try
            {
                if (await GetConnectedDeviceCommunicatorAsync(cancellationToken, dev) is IDeviceCommunicator communicator)
                {
                    return await communicator.IsAdminPinRequired(cancellationToken, dev.IsMgmtHubDevice);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check admin-pin requirement for device " + dev.Address);
                return false;
            }
        }
        /// <summary>
        /// Picks a SendCmdAsync overload by reflection from its parameter count and return shape.
        /// Example: 6 parameters with returnTypeGeneric false and typeof(CommResults) matches the
        /// plain overload; 6 with returnTypeGeneric true matches SendCmdAsync&lt;R&gt;, whose
        /// Task&lt;WPResult&lt;R&gt;&gt; has a generic argument. Generic overloads come back as
        /// open definitions, so type arguments must be supplied before invoking.
        /// </summary>
        public static System.Reflection.MethodInfo FindCorrectSendMethod(int parameterCount, bool returnTypeGeneric, System.Type returnType = null)
        {
            var methods = typeof(RallaRenCommunicator).GetMethods();
            foreach (var method in methods)
            {
                if (method.Name.Equals("SendCmdAsync"))
                {
                    var parameterInfo = method.GetParameters();
                    if (parameterInfo.Length == parameterCount)
                    {
                        Type retType = method.ReturnParameter.ParameterType;
                        // Task<T> has Task as its base type, so this accepts only methods
                        // returning Task with exactly one type argument.
                        if (retType.BaseType.Equals(typeof(Task)) && retType.IsGenericType && retType.GenericTypeArguments.Length == 1) //Task<R>
                        {
                            if (returnTypeGeneric)
                            {
                                if (retType.GenericTypeArguments[0].IsGenericType)
                                {
                                    return method;
                                }
                            }
                            else if (!retType.GenericTypeArguments[0].IsGenericType
                                && method.ReturnParameter.ParameterType.GenericTypeArguments[0].FullName.Equals(returnType.FullName))
                            {
                                // Matched by full type name, not by type identity.
                                return method;
                            }
                        }
                    }
                }
            }

            // Null when no overload matches; the first match in GetMethods order wins.
            return null;
        }
        #region Remove communicator methods
        public bool RemoveCommunicator(Device dev)
        {
            // The id uses the current hub state, so it finds the communicator only if that state
            // is the same as when the communicator was stored.
            var communicatorId = WebSocketManagerExtensions.ToCommunicatorId(dev.DeviceId, _deviceService.IsConnectedToHub(dev.DeviceId), dev.IsConnectedVZ);
            return RemoveCommunicatorById(communicatorId);
        }

        /// <summary>
        /// Returns true only when the id was present and its entry was removed; a missing id or an
        /// exception yields false.
        /// </summary>
        public bool RemoveCommunicatorById(string communicatorId)
        {
            try
            {
                if (_connections.TryGetValue(communicatorId, out var communicator))
                {
                    // Disconnects before removal, like DisposeConnection, so the entry never
                    // leaves the pool still open.
                    communicator.Disconnect(null);
                    _logger.LogInformation("TryRemove communicator <" + communicatorId + "> ...");
                    return _connections.TryRemove(communicatorId, out _);
                }
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed remove communicator for device " + communicatorId);
                return false;
            }
        }
        #endregion
    }
}
