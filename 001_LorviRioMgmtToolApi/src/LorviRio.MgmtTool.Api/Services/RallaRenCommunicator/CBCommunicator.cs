/*
 * Talks to one device over a WebSocket, either a socket the device opened to the hub or a client
 * socket this class opens to the device. The server socket, when present, always takes precedence
 * over the client socket. Connect, Disconnect, SendAsync and ReceiveAsync share one AutoResetEvent
 * as a single-entry gate, so only one of them uses the socket at a time. Access checks query the
 * remote admin-PIN state first and only then log in, storing the successful login command.
 * Responses come either from a session-keyed response processor for hub bulk transfers or from
 * direct socket reads.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.WebSockets;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Extensions;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.DeviceHub.CommandProcessing;
using LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;
using LorviRio.MgmtTool.Dal.Interfaces;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;

public class CBCommunicator : DeviceCommunicatorBase<WebSocket>
{
    /// <summary>
    /// True only while a device-opened hub socket is held; a client socket opened by this class
    /// does not count.
    /// </summary>
    public override bool IsHubConnection => _serverWebSocket != null;
    private readonly IWebSocketConnectionManager _socketConnectionManager;
    private readonly CommandResponseProcessor _commandResponseProcessor;
    private readonly ICommandTagService _commandTagService;
    private readonly IOptionsMonitor<LoggingConfig> _loggingOptionsMonitor;
    /// <summary>
    /// Starts signaled, so the first waiter passes at once; every waiter must call Set in a finally
    /// or all later socket calls block.
    /// </summary>
    private readonly AutoResetEvent _connectionWaitHandle = new(true);
    /// <summary>
    /// Stays null when a hub socket is used, because only the client-socket branch of InitWebSocket
    /// builds it.
    /// </summary>
    private Uri? _uri = null;
    private ClientWebSocket? _clientWebSocket;
    private WebSocket? _serverWebSocket;

    public CBCommunicator(ILogger<CBCommunicator> logger,
                          IServiceScopeFactory scopeFactory,
                          Device deviceSnapshot,
                          int timeout,
                          IWebSocketConnectionManager socketConnectionManager,
                          CommandResponseProcessor commandResponseProcessor,
                          ICommandTagService commandTagService, 
                          IOptionsMonitor<LoggingConfig> loggingOptionsMonitor)
        : base(logger, scopeFactory, deviceSnapshot, timeout)
    {
        _socketConnectionManager = socketConnectionManager;
        _commandResponseProcessor = commandResponseProcessor;
        _commandTagService = commandTagService;
        _loggingOptionsMonitor = loggingOptionsMonitor;
    }

    /// <summary>
    /// The server socket wins when both are set, so Connected, Disconnect and SendAsync act on the
    /// hub socket whenever one exists.
    /// </summary>
    private WebSocket? WebSocket => _serverWebSocket ?? _clientWebSocket;

    /// <summary>
    /// Does nothing once a socket exists, so a fresh socket is only built after Disconnect has
    /// cleared both fields.
    /// </summary>
    private async Task InitWebSocket()
    {
        if (WebSocket == null)
        {
            var devSnapshot = DeviceData.Clone() as Device;
            var deviceId = devSnapshot.DeviceId;
            var isDevHubConnection = _socketConnectionManager.IsDeviceConnected(devSnapshot.DeviceId);
            var comConnectionId = deviceId.ToCommunicatorId(isDevHubConnection);
            // A socket registered in the connection manager for this device id is reused as the
            // server socket, and no URI or client socket is created.
            if (_socketConnectionManager.TryGetSocketId(deviceId, out var socketId))
            {
                _serverWebSocket = _socketConnectionManager.GetSocket(socketId);
                _logger.LogInformation($"SocketDebug: /S={deviceId}/COM={comConnectionId}/HUB={isDevHubConnection}: InitWebSocket found HubSocket with id <{socketId}>");
            }
            else
            {
                _logger.LogInformation($"SocketDebug: /S={deviceId}/COM={comConnectionId}/HUB={isDevHubConnection}: InitWebSocket");
                _clientWebSocket = new ClientWebSocket();
                _clientWebSocket.Options.RemoteCertificateValidationCallback += ServerValidationCallback;
                // With a 24-hour interval the client socket sends almost no keep-alive frames of
                // its own.
                _clientWebSocket.Options.KeepAliveInterval = TimeSpan.FromHours(24);

                // The secure branch uses the configured secure scheme and port, and the plain
                // branch the non-secure ones. Both use the path "/vz" when the device is connected
                // through VZ and the configured path otherwise.
                if (devSnapshot.HasSSL())
                {
                    // When the detected SSL state differs from the stored UseSSL flag, the clone
                    // is corrected and the cached device is updated. The cache is only touched
                    // when the device is already in it.
                    if (devSnapshot.UseSSL == false)
                    {
                        // Update Cache
                        devSnapshot.UseSSL = true;
                        if (_deviceService.IsDeviceInCache(deviceId))
                        {
                            await _deviceService.UpdateFlatDeviceAsync(devSnapshot.SerialNumber,
                                d => d.UseSSL = true);
                        }
                    }
                    // The Origin header's scheme follows the chosen branch, matching the secure or
                    // plain URI built next.
                    _clientWebSocket.Options.SetRequestHeader("Origin", "https://" + _deviceAddress);
                    _uri = new UriBuilder(_rallaRenConfig.CBWebSocketSecureScheme, _deviceAddress, _rallaRenConfig.CBWebSocketSecurePort, _deviceSnapshot.IsConnectedVZ ? "/vz" : _rallaRenConfig.CBWebSocketPath).Uri;
                }
                else
                {
                    if (devSnapshot.UseSSL == true)
                    {
                        // Update Cache
                        devSnapshot.UseSSL = false;
                        if (_deviceService.IsDeviceInCache(deviceId))
                        {
                            await _deviceService.UpdateFlatDeviceAsync(devSnapshot.SerialNumber,
                                d => d.UseSSL = false);
                        }
                    }
                    _clientWebSocket.Options.SetRequestHeader("Origin", "http://" + _deviceAddress);
                    _uri = new UriBuilder(_rallaRenConfig.CBWebSocketScheme, _deviceAddress, _rallaRenConfig.CBWebSocketPort, _deviceSnapshot.IsConnectedVZ ? "/vz" : _rallaRenConfig.CBWebSocketPath).Uri;
                }
            }
        }
    }

    public override bool Connected => WebSocket?.State == WebSocketState.Open;

    /// <summary>
    /// Returns the final Connected state. Exceptions are logged and swallowed, so a failed attempt
    /// yields false instead of throwing.
    /// </summary>
    public override async Task<bool> Connect(CancellationToken cancellationToken, [CallerMemberName] string caller = "")
    {
        var functionName = $"/S={DeviceData?.SerialNumber} {nameof(Connect)}({_uri}/{DeviceData?.Address}) from caller='{caller}'";
        try
        {
            // This runs before the gate is taken because Disconnect takes and releases the same
            // gate itself. An AutoResetEvent is not reentrant, so calling it while holding the
            // gate would make it wait on itself.
            if (_clientWebSocket != null)
            {
                await Disconnect("During connection attempt");
            }
            await _connectionWaitHandle.WaitOneAsync(cancellationToken);
            await InitWebSocket();
            // A hub socket cannot be opened from this side. Only its current state decides the
            // result: Open gives true, anything else false.
            if (_serverWebSocket != null)
            {
                _logger.LogInformation($"{functionName}: Websocket already opened by device (SocketState: {_serverWebSocket.State})");
                if (_serverWebSocket.State == WebSocketState.Open)
                    return true;
                _logger.LogInformation($"{functionName}: Detecting socket-state <{_serverWebSocket.State}> but cannot initiate connection");
                return false;
            }
            else
            {
                // When no hub socket was found, InitWebSocket has just created the client socket
                // and set _uri, so both are non-null here.
                await _clientWebSocket.ConnectAsync(_uri, cancellationToken);
                if (Connected)
                    _logger.LogDebug($"{functionName}: Websocket opened");
                else
                    _logger.LogError($"{functionName}: Opening Websocket failed ({_clientWebSocket.State})");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"Connection establishment failed for device <{_uri}> failed. (Use LogLevel <Trace> for details)");
            _logger.LogTrace(ex, "CBCommunicator failed to connect");
        }
        finally
        {
            // Released on every path, including early returns and caught exceptions, so the next
            // socket operation can enter.
            _connectionWaitHandle.Set();
        }
        return Connected;
    }

    /// <summary>
    /// Tears down whichever socket is active and nulls both fields, so the next Connect rebuilds
    /// the socket from scratch.
    /// </summary>
    public override async Task Disconnect(string? reason = null)
    {
        var functionName = $"/S={DeviceData?.SerialNumber} {nameof(Disconnect)}({_uri})";
        var isDevHubConnection = _socketConnectionManager.IsDeviceConnected(DeviceData.DeviceId);
        _logger.LogInformation($"SocketDebug: /S={DeviceData.DeviceId}/HUB={isDevHubConnection}, HashCode: {this.GetHashCode()}: Disconnect ({reason})");
        try
        {
            // This check avoids waiting on the gate when nothing is open.
            if (WebSocket == null)
                return;
            // The wait for the gate is limited to 250 ms.
            using var cts = new CancellationTokenSource(250);
            await _connectionWaitHandle.WaitOneAsync(cts.Token);

            // Checked again after the gate is taken because another caller may have cleared the
            // socket while this one waited.
            if (WebSocket == null)
                return;

            if (_serverWebSocket != null)
            {
                // A hub socket is not aborted here; it is handed back to the connection manager by
                // its id for removal.
                var socketId = _socketConnectionManager.GetSocketId(_serverWebSocket);
                await _socketConnectionManager.RemoveSocket(socketId);
            }
            else
            {
                // Only Open and CloseReceived sockets are aborted before being disposed; sockets
                // in other states are just disposed.
                if (WebSocket.State == WebSocketState.Open || WebSocket.State == WebSocketState.CloseReceived)
                {
                    WebSocket.Abort();
                }
                WebSocket.Dispose();
            }
            _clientWebSocket = null;
            _serverWebSocket = null;
            _logger.LogDebug($"{functionName}: Websocket closed");
        }
        finally
        {
            _connectionWaitHandle.Set();
        }
    }

    /// <summary>
    /// Accepts the certificate only when the errors equal exactly the combination of name mismatch
    /// and chain errors. Every other value is rejected, including either of those two flags on its
    /// own and a missing certificate.
    /// </summary>
    private bool ServerValidationCallback(object sender, X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
        var functionName = $"/S={DeviceData?.SerialNumber} {nameof(ServerValidationCallback)}({_uri})";
        // Name mismatch together with chain errors occurs with selfsigned server certificates
        if (sslPolicyErrors == (System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch | System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors))
        {
            _logger.LogWarning($"{functionName}: IGNORE (Self-signed certificates) SslPolicyError: {sslPolicyErrors}");
            return true;
        }
        else if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable)
        {
            _logger.LogWarning($"{functionName}: SslPolicyError: Client's certificate not available. End communication ... {sslPolicyErrors}");
            return false;
        }
        _logger.LogWarning($"{functionName}: Other SslPolicyError ... {sslPolicyErrors}");
        return false;
    }

    /// <summary>
    /// Returns the number of bytes received, or -1 when the gate wait fails, a close frame arrives
    /// or the read throws. Callers treat any negative value as the end of the read.
    /// </summary>
    protected override async Task<int> ReceiveAsync(ArraySegment<byte> arr, CancellationToken cancellationToken, WebSocket clientWebSocket, RallaRenReceiveContext context)
    {
        if (!await _connectionWaitHandle.WaitOneAsync(cancellationToken))
            return -1;
        try
        {
            var result = await clientWebSocket.ReceiveAsync(arr, cancellationToken);
            // The context is filled before the close check, so a caller that gets -1 can still see
            // that the message type was Close.
            context.EndOfMessage = result.EndOfMessage;
            context.MessageType = result.MessageType;
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return -1;
            }
            return result.Count;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"/S={DeviceData?.SerialNumber} {nameof(ReceiveAsync)}: An unexpected error occured when trying to receive a command-response");
            return -1;
        }
        finally
        {
            _connectionWaitHandle.Set();
        }
    }

    /// <summary>
    /// If the gate cannot be taken, this throws OperationCanceledException instead of sending, so a
    /// send is never silently dropped.
    /// </summary>
    protected override async Task SendAsync(byte[] arr, CancellationToken cancellationToken)
    {
        if (!await _connectionWaitHandle.WaitOneAsync(cancellationToken))
            throw new OperationCanceledException(cancellationToken);
        try
        {
            // Tracing only happens when the Rallaren logging flag is on. Normally only the first
            // 20 bytes are rendered.
            if (_loggingOptionsMonitor.CurrentValue.Rallaren)
            {
                var maxBytes = 20;
                // show more of bulk transfers.
                if (arr.Length > 6 && arr[5] == 0xCD && arr[6] == 0x40)
                {
                    maxBytes = 200;
                }
                var dataString = $"vLinkPro->CB_{DeviceData.DeviceId}: ({BinaryHelper.ByteArrayToString(arr, maxBytes)}) - ({arr.Length})";
                _logger.LogTrace($"SeqTrace: " + dataString);
            }
            // Each command goes out as one complete binary message with endOfMessage true; nothing
            // is split into fragments.
            await WebSocket.SendAsync(arr, WebSocketMessageType.Binary, endOfMessage: true, cancellationToken);
        }
        finally
        {
            _connectionWaitHandle.Set();
        }
    }

    /// <summary>
    /// Chooses the response source from the connection type and the session id.
    /// </summary>
    protected override async Task<RawResult> ReceiveCommandResponse(IRallaRenCommandFactory commandFactory, ILogger logger, CancellationToken cancellationToken, string? cmdName, int? sessionId = null)
    {
        // Bulk Transfer Session
        if (_serverWebSocket != null && sessionId.HasValue)
        {
            return await _commandResponseProcessor.GetCommandResponse(DeviceData.DeviceId, sessionId.Value, cancellationToken);
        }
        // Single-Response Command
        else
        {
            // Otherwise the response is read from the client socket through ReceiveAsync, so each
            // read also passes through the connection gate.
            return await RallaRenExtensions.ReceiveCommandResponse<ClientWebSocket>(ReceiveAsync, commandFactory, logger, cancellationToken, _loggingOptionsMonitor.CurrentValue.Rallaren, _clientWebSocket!);
        }
    }

    /// <summary>
    /// Disconnect runs only for Open or CloseReceived sockets. After it has run both fields are
    /// null, so the following null-conditional Dispose is then a no-op.
    /// </summary>
    public override async void Dispose()
    {
        if (WebSocket != null)
        {
            if (WebSocket.State == WebSocketState.Open || WebSocket.State == WebSocketState.CloseReceived)
            {
                await Disconnect($"/S={DeviceData?.SerialNumber} WebSocket disposed");
            }
            WebSocket?.Dispose();
        }
    }

    /// <summary>
    /// Skips the PIN check when the credentials already carry an admin PIN or the device is in
    /// standby. In those cases it goes straight to TryLogin.
    /// </summary>
    public override async Task<AccessPermittedResult> EnsureAccessPermitted(CancellationToken cancellationToken, LoginCredentials credentials, bool includeTag = false, bool deviceInStandby = false)
    {
        var functionName = $"/S={DeviceData?.SerialNumber} {nameof(EnsureAccessPermitted)}";
        // Get AdminPIN
        if (!credentials.AdminPin.HasValue && !deviceInStandby)
        {
            var tag = includeTag ? _commandTagService.CreateTag(TagContext.Default) : null;
            var adminPinRequired = await GetRemoteAdminPIN(cancellationToken, tag);
            // An IGNORE result skips all PIN handling and falls through to the login attempt.
            if (adminPinRequired.CommResult != CommResults.IGNORE)
            {
                // A communication error maps to ConnectionFailed, and any other non-success maps
                // to Denied. Only a successful ACTIVATED reply leads to the PIN-required result.
                if (adminPinRequired.CommResult == CommResults.E_COMMUNICATION)
                {
                    _logger.LogInformation($"{functionName}: Failed to check PIN-requirement - Connection Error");
                    return AccessPermittedResult.ConnectionFailed;
                }
                else if (adminPinRequired.CommResult != CommResults.SUCCESS)
                {
                    _logger.LogInformation($"{functionName}: Failed to check PIN-requirement - {adminPinRequired.CommResult}");
                    return AccessPermittedResult.Denied;
                }
                else if (adminPinRequired.Value == CBAdminPinRequirement.ACTIVATED)
                {
                    _logger.LogInformation($"{functionName}: Access not permitted - PIN required");
                    // Try to set the PIN-Status to visible (most CBs are ignoring this command silently and just return a CMD ACK)
                    var changeStatusResult = await SetAdminPINStatus(cancellationToken, true, includeTag);
                    if (changeStatusResult != CommResults.SUCCESS)
                    {
                        _logger.LogInformation($"{functionName}: Failed to set PIN status to <SHOW>");
                    }
                    return AccessPermittedResult.Denied_AdminPINRequired;
                }
            }
        }
        var permitted = await TryLogin(credentials, cancellationToken, includeTag);
        return permitted;
    }

    /// <summary>
    /// Builds the login payload. Byte 0 is 2, byte 1 is the password length, then the password
    /// bytes, then an optional PIN-length byte and the PIN digits. Example: password "abc" and PIN
    /// 1234 give 2+3+1+4 = 10 bytes: 2, 3, 'a','b','c', 4, '1','2','3','4'.
    /// </summary>
    protected override async Task<CommResults> Login(CancellationToken cancellationToken, string password, int? adminPin = null, bool includeTag = false)
    {
        var functionName = $"/S={DeviceData?.SerialNumber} {nameof(Login)}({_uri})";
        // Input Buffer
        byte[] pwdBuffer = Encoding.UTF8.GetBytes(password);
        byte[]? pinBuffer = adminPin.HasValue ? Encoding.UTF8.GetBytes(adminPin.Value.ToString()) : null;
        byte[] byteArray = new byte[2 + pwdBuffer.Length + (pinBuffer != null ? 1 + pinBuffer.Length : 0)];

        // Write Formatted Data
        byteArray[0] = 2;
        byteArray[1] = (byte)pwdBuffer.Length;
        pwdBuffer.CopyTo(byteArray, 2);
        if (pinBuffer != null)
        {
            byteArray[2 + pwdBuffer.Length] = (byte)pinBuffer.Length;
            pinBuffer.CopyTo(byteArray, 3 + pwdBuffer.Length);
        }

        // Send Command
        ushort packetType = 0x09; // is used as packetType default for the CBCommunicator .. see PacketType definition in CBCommandFactory
        byte[]? loginTag = includeTag ? _commandTagService.CreateTag(TagContext.Default) : null;
        // A tag adds 0x10 to the packet type, so 0x09 becomes 0x19 when a tag is sent.
        packetType = loginTag != null ? (ushort)(packetType + 0x10) : packetType;
        var loginResult = await SendCmdAsync(cancellationToken, packetType, (ushort)Cmd.Set_CB_Login, nameof(Cmd.Set_CB_Login), byteArray, tag: loginTag);
        if (loginResult == CommResults.SUCCESS)
        {
            // On success the same packet type, command, payload and tag are kept as _loginCmd. On
            // failure it is cleared, so a failed login leaves no stored login command.
            _loginCmd = _rallaRenCmdFactory.Create(packetType, (ushort)Cmd.Set_CB_Login, byteArray, loginTag);
            _logger.LogDebug($"{functionName}: Login successful");
        }
        else
        {
            _loginCmd = null;
            if (loginResult == CommResults.E_COMMUNICATION)
                _logger.LogError($"{functionName}: Failed to login (Connection Error)");
            else
                _logger.LogWarning($"{functionName}: Login failed (Wrong password?)");
        }
        return loginResult;
    }

    /// <summary>
    /// Returns false on any communication failure, so callers only see true when the device
    /// positively reported ACTIVATED.
    /// </summary>
    public override async Task<bool> IsAdminPinRequired(CancellationToken cancellationToken, bool includeTag = false)
    {
        var tag = includeTag ? _commandTagService.CreateTag(TagContext.Default) : null;
        var adminPinRequired = await GetRemoteAdminPIN(cancellationToken, tag);
        // Don't fail when AdminPIN-Status is not available (we don't know if AdminPin is required)
        return adminPinRequired.CommResult == CommResults.SUCCESS && adminPinRequired.Value == CBAdminPinRequirement.ACTIVATED;
    }

    /// <summary>
    /// Starts from the offline-mode reply and only asks further questions when the device is not
    /// online. Any path that does not prove the PIN is off returns ACTIVATED.
    /// </summary>
    private async Task<CommandResult<CBAdminPinRequirement>> GetRemoteAdminPIN(CancellationToken cancellationToken, byte[]? tag = null)
    {
        // Check Offline Mode
        var tagLength = tag != null;
        ushort packetType = 0x08;
        // As in Login, a tag turns packet type 0x08 into 0x18.
        packetType = tagLength ? (ushort)(packetType + 0x10) : packetType;
        var offlineModeResult = await SendCmdAsync<byte[]>(cancellationToken, packetType, (ushort)Cmd.Get_CB_OfflineMode, $"Get_{nameof(Cmd.Get_CB_OfflineMode)}", tag: tag);
        if (offlineModeResult.CommResult == CommResults.SUCCESS)
        {
            // Offline Mode is disabled, check if AdminPIN is required
            var isOnline = ((CBAdminPinRequirement)offlineModeResult.Result[0]) == CBAdminPinRequirement.DEACTIVATED;
            if (isOnline)
            {
                return new CommandResult<CBAdminPinRequirement>(offlineModeResult.CommResult, CBAdminPinRequirement.DEACTIVATED);
            }
            else
            {
                // We also need to check the PresentingModeDetected-Result in case of FW 2.34+ (to also work in Offline Mode - ADMIN_PIN remote can be locked in this case)
                if (FWHelper.SupportsPresentingModeDetection(DeviceData))
                {
                    packetType = 0x08;
                    packetType = tagLength ? (ushort)(packetType + 0x10) : packetType;
                    var tag2 = tagLength ? _commandTagService.CreateTag(TagContext.Default) : null;
                    var isPresentingModeDetected = await SendCmdAsync<uint>(cancellationToken, packetType, (ushort)Cmd.IS_CB_PRESENTING_MODE_DETECTED, $"Get_{nameof(Cmd.IS_CB_PRESENTING_MODE_DETECTED)}", tag: tag2);
                    // A presenting-mode value of 1 leads to the admin-PIN-enabled query. If that
                    // query succeeds with any value other than 1, the PIN is reported as not
                    // required.
                    if (isPresentingModeDetected.CommResult == CommResults.SUCCESS && isPresentingModeDetected.Result == 1)
                    {
                        // Check AdminPIN information
                        packetType = 0x08;
                        packetType = tagLength ? (ushort)(packetType + 0x10) : packetType;
                        var tag3 = tagLength ? _commandTagService.CreateTag(TagContext.Default) : null;
                        var adminPinEnabled = await SendCmdAsync<uint>(cancellationToken, packetType, (ushort)Cmd.IS_CB_ADMIN_PIN_ENABLED, $"Get_{nameof(Cmd.IS_CB_ADMIN_PIN_ENABLED)}", tag: tag3);
                        if (adminPinEnabled.CommResult == CommResults.SUCCESS && adminPinEnabled.Result != 1)
                        {
                            return new CommandResult<CBAdminPinRequirement>(offlineModeResult.CommResult, CBAdminPinRequirement.DEACTIVATED);
                        }
                    }
                }
                // We're in Offline-Mode and assume AdminPIN is REQUIRED
                return new CommandResult<CBAdminPinRequirement>(offlineModeResult.CommResult, CBAdminPinRequirement.ACTIVATED);
            }
        }
        else
        {
            // A failed offline-mode query also reports ACTIVATED, but with the failing CommResult.
            // Callers must check CommResult before reading Value.
            return new CommandResult<CBAdminPinRequirement>(offlineModeResult.CommResult, CBAdminPinRequirement.ACTIVATED);
        }

    }

    /// <summary>
    /// Sends a one-byte payload: 1 to show the PIN status, 0 to hide it. The packet type becomes
    /// 0x19 instead of 0x09 when a tag is included.
    /// </summary>
    private async Task<CommResults> SetAdminPINStatus(CancellationToken cancellationToken, bool show, bool includeTag = false)
    {
        ushort packetType = 0x09; // is used as packetType default for the CBCommunicator .. see PacketType definition in CBCommandFactory
        byte[]? tag = includeTag ? _commandTagService.CreateTag(TagContext.Default) : null;
        packetType = tag != null ? (ushort)(packetType + 0x10) : packetType;
        return await SendCmdAsync(cancellationToken, packetType, (ushort)Cmd.CB_ADMIN_PIN, $"Get_{nameof(Cmd.CB_ADMIN_PIN)}", new byte[] { (byte)(show ? 1 : 0) }, tag: tag);
    }
}
