/*
 * Manages one device over a plain TCP socket and decides whether that device may be accessed.
 * Connect always works on a fresh socket, and Disconnect both shuts the socket down and disposes
 * it. SendAsync and ReceiveAsync share one wait handle, so only one of them uses the socket at a
 * time. EnsureAccessPermitted reads the ethernet mode and the SIP access level and then either
 * decides at once or starts a login. Login hashes the session id, user name, password and local
 * IP, and on success stores a login command in _loginCmd, which later checks use as the logged-in
 * marker.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using LorviRio.MgmtTool.Api.Extensions;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;

public class VZCommunicator : DeviceCommunicatorBase<Socket>
{
    /// <summary>
    /// Replaced on every reconnect, because Disconnect disposes the previous instance.
    /// </summary>
    protected Socket _connection;
    private readonly IOptionsMonitor<LoggingConfig> _loggingOptionsMonitor;

    public override bool IsHubConnection => false;

    /// <summary>
    /// Starts signalled, so the first send or receive passes at once; each caller sets it again in
    /// a finally block, which lets the next waiter through.
    /// </summary>
    private readonly AutoResetEvent _connectionWaitHandle = new(true);

    public VZCommunicator(ILogger<VZCommunicator> logger,
        IServiceScopeFactory scopeFactory,
        Device deviceSnapshot,
        int timeout, IOptionsMonitor<LoggingConfig> loggingOptionsMonitor) : base(logger, scopeFactory, deviceSnapshot,
        timeout)
    {
        _connection = CreateSocket();
        _loggingOptionsMonitor = loggingOptionsMonitor;
    }

    private Socket CreateSocket()
    {
        // IPv4 TCP socket whose blocking send and receive timeouts come from the timeout given to
        // the base class.
        return new Socket(
            addressFamily: AddressFamily.InterNetwork,
            socketType: SocketType.Stream,
            protocolType: ProtocolType.Tcp)
        {
            ReceiveTimeout = this._timeout,
            SendTimeout = this._timeout
        };
    }
    public override bool Connected => (_connection != null && _connection.Connected);

    public override async Task<bool> Connect(CancellationToken cancellationToken, [CallerMemberName] string caller = "")
    {
        var functionName = $"Connect({_deviceAddress})";
        // A socket that has been bound or connected once is not reused: it is disconnected and
        // disposed, and a new one takes its place.
        if (_connection.IsBound || Connected)
        {
            await Disconnect();
            _connection = CreateSocket(); // this is required, as the socket cannot connect after being disconnected!
        }

        try
        {
            // A failure here is only logged and does not throw; the caller learns the outcome from
            // the return value.
            await _connection.ConnectAsync(DeviceData.Address, _rallaRenConfig.VZPort, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"{functionName}: Failed to connect to device <{DeviceData.Address}>");
        }

        if(Connected)
            _logger.LogInformation($"{functionName}: TCP socket opened");
        else
            _logger.LogError($"{functionName}: Opening TCP socket failed");

        // Clearing the stored login makes the next EnsureAccessPermitted log in again on the new
        // connection.
        _loginCmd = null;
        return Connected;
    }

    public override Task Disconnect(string? reason = null)
    {
        var functionName = $"{nameof(Disconnect)}({_deviceAddress})";
        try
        {
            // Shutdown and Disconnect run only on a connected socket, but Dispose below runs
            // either way; each step has its own try, so a failure in one does not skip the other.
            if (_connection.Connected)
            {
                _connection.Shutdown(SocketShutdown.Both);
                _connection.Disconnect(false);
            }
            _logger.LogDebug(functionName + ": TCP socket disconnected " + reason);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, $"{functionName}: Disconnecting TCP socket failed ({e})");
        }

        try
        {
            _connection.Dispose();
            _logger.LogDebug(functionName + ": TCP socket disposed");
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, $"{functionName}: Disposing TCP socket failed ({e})");
        }

        return Task.CompletedTask;
    }

    protected override async Task SendAsync(byte[] arr, CancellationToken cancellationToken)
    {
        // A false result from the wait is turned into a cancellation exception, so the caller
        // never sends without holding the handle.
        if (!await _connectionWaitHandle.WaitOneAsync(cancellationToken))
            throw new OperationCanceledException(cancellationToken);
        try
        {
            await _connection.SendAsync(arr, SocketFlags.None, cancellationToken);
        }
        finally
        {
            _connectionWaitHandle.Set();
        }
    }

    protected override async Task<int> ReceiveAsync(ArraySegment<byte> arr, CancellationToken cancellationToken,
        Socket socket, RallaRenReceiveContext dummy)
    {
        // Same handle as SendAsync, so reads and writes on the socket never overlap.
        if (!await _connectionWaitHandle.WaitOneAsync(cancellationToken))
            throw new OperationCanceledException(cancellationToken);
        try
        {
            var bytesExptected = arr.Count;
            var bytesReceivedTotal = 0;
            var rcvSegment = arr;

            // Keeps reading until the whole segment is filled. For example, with arr.Count = 10
            // and a first read of 4 bytes, the next read uses a segment starting at arr.Offset + 4
            // with length 6.
            while (bytesReceivedTotal < bytesExptected)
            {
                if (bytesReceivedTotal > 0)
                {
                    _logger.LogTrace($"Received {bytesReceivedTotal} bytes but expected {bytesExptected}. Receive again ...");
                    rcvSegment = new ArraySegment<byte>(arr.Array!, bytesReceivedTotal + arr.Offset,
                        bytesExptected - bytesReceivedTotal);
                }

                var oldTotal = bytesReceivedTotal;
                // Reads from the socket argument rather than from _connection;
                // ReceiveCommandResponse passes _connection here.
                var bytesReceivedOnce =
                    await socket.ReceiveAsync(rcvSegment.AsMemory(), SocketFlags.None, cancellationToken);
                // A zero-byte read means the peer closed the stream, so -1 is returned instead of
                // a partial count.
                if (bytesReceivedOnce == 0)
                    return -1; // connection closed by the device
                bytesReceivedTotal = oldTotal + bytesReceivedOnce;
                cancellationToken.ThrowIfCancellationRequested();
            }

            return bytesReceivedTotal;
        }
        finally
        {
            _connectionWaitHandle.Set();
        }
    }

    protected async override Task<RawResult> ReceiveCommandResponse(IRallaRenCommandFactory commandFactory, ILogger logger, CancellationToken cancellationToken, string cmdName, int? sessionId = null)
    {
        // Hands the framing work to the shared extension, passing this class's ReceiveAsync as the
        // reader and the current logging settings.
        return await RallaRenExtensions.ReceiveCommandResponse<Socket>(ReceiveAsync, commandFactory, logger, cancellationToken, _loggingOptionsMonitor.CurrentValue.Rallaren, _connection);
    }

    public override async void Dispose()
    {
        // Disconnect also disposes the socket. The method is async void, so the caller cannot
        // await it.
        if (_connection != null)
        {
            await Disconnect();
        }
    }

    public override Task<bool> IsAdminPinRequired(CancellationToken cancellationToken, bool includeTag = false)
    {
        // Always false for this device type, with no device round trip.
        return Task.FromResult(false);
    }

    public async override Task<AccessPermittedResult> EnsureAccessPermitted(CancellationToken cancellationToken, LoginCredentials? credentials, bool includeTag = false, bool deviceInStandby = false)
    {
        var access = VZSIPAccessLevel.Full;
        var ethernetMode = VZEthernetModeFlags.Off;
        int tmp = 0;

        var getEthernetFlags = await SendCmdAsync<uint>(cancellationToken, 0, (ushort)Cmd.EthernetMode, "Get_" + Enum.GetName(typeof(Cmd), Cmd.EthernetMode));
        switch (getEthernetFlags.CommResult)
        {
            case CommResults.Success:
                // Values above 8 are rejected, and tmp then keeps 0.
                if (getEthernetFlags.Result <= 8u)
                    tmp = (int)getEthernetFlags.Result;
                else
                    _logger.LogError($"Invalid ethernet mode {getEthernetFlags.Result} detected, will use '{ethernetMode}'");
                break;
            case CommResults.ConnFailed:
                return AccessPermittedResult.ConnectionFailed;
            case CommResults.CommError:
                return AccessPermittedResult.CommunicationError;
            case CommResults.Denied_SIPActive:
            case CommResults.InvalidSessionId:
                return AccessPermittedResult.Denied_SIPActive;
            default:
                return AccessPermittedResult.Denied;
        }

        var getSipAccessLevel = await SendCmdAsync<uint>(cancellationToken, 0, (ushort)Cmd.SIPAcessLevel, "Get_" + Enum.GetName(typeof(Cmd), Cmd.SIPAcessLevel));
        switch (getSipAccessLevel.CommResult)
        {
            case CommResults.Success:
                // The access level sits in bits 1 and 2 of the reply. For example, Result = 5
                // (binary 101) gives 5 & 6 = 4, and 4 >> 1 = 2.
                var lvl = (byte)((getSipAccessLevel.Result & 6u) >> 1);
                if (Enum.IsDefined(typeof(VZSIPAccessLevel), lvl))
                    access = (VZSIPAccessLevel)lvl;
                else
                    _logger.LogError($"Invalid access level {lvl} detected, will use '{Enum.GetName(access.GetType(), access)}'");
                break;
            case CommResults.ConnFailed:
                return AccessPermittedResult.ConnectionFailed;
            case CommResults.CommError:
                return AccessPermittedResult.CommunicationError;
            case CommResults.Denied_SIPActive:
            case CommResults.InvalidSessionId:
                return AccessPermittedResult.Denied_SIPActive;
            default:
                return AccessPermittedResult.Denied;
        }

        // The mode is applied only after both queries succeeded; any failure in either query
        // returns earlier.
        ethernetMode = (VZEthernetModeFlags)tmp;
        _logger.LogDebug($"Ethernet mode '{ethernetMode}' detected");

        // In RS232-transparent mode a login is needed, and only when the SIP access level is Full;
        // an existing _loginCmd skips the login.
        if (ethernetMode.HasFlag(VZEthernetModeFlags.RS232Transparent))
        {
            if (access == VZSIPAccessLevel.Full)
            {
                if (this._loginCmd is null)
                    return await TryLogin(credentials, cancellationToken, includeTag);
                else
                    return AccessPermittedResult.Granted;
            }
            else
                return AccessPermittedResult.Denied_SIPActive;
        }
        else
        {
            // Outside transparent mode no login is kept, and access depends only on whether the
            // mode equals Off.
            _loginCmd = null;
            return ethernetMode == VZEthernetModeFlags.Off
                ? AccessPermittedResult.Denied_EthernetModeOff
                : AccessPermittedResult.Granted;
        }
    }

    protected async override Task<CommResults> Login(CancellationToken cancellationToken, string password, int? adminPin = null, bool includeTag = false)
    {
        var functionName = $"Login({_deviceAddress})";
        CommandResult<byte[]> sessionIdCmd;

        byte[] userBytes_Admin, userBytes_Psw;
        byte[] localIpBytes = new byte[4];
        // Hash input layout: session id at offset 0, user name at 4, password at 20, and local
        // IPv4 address at 30–33, with the unused bytes left zero.
        byte[] bytesToHash = new byte[34];
        var md5Hasher = MD5.Create();
        byte[] hash;
        var paramBytes = new byte[36];

        // The session id must be fetched first, because it is the first part of the hashed data; a
        // failed fetch returns its result unchanged.
        sessionIdCmd = await GetSessionID(cancellationToken);
        if (sessionIdCmd.CommResult != CommResults.Success)
            return sessionIdCmd.CommResult;

        sessionIdCmd.Value.CopyTo(bytesToHash, 0);
        userBytes_Admin = Encoding.Default.GetBytes("admin");
        userBytes_Admin.CopyTo(bytesToHash, 4);
        userBytes_Psw = Encoding.Default.GetBytes(password);
        userBytes_Psw.CopyTo(bytesToHash, 20);
        // Uses the address of this side of the TCP connection, so the socket must already be
        // connected.
        localIpBytes = ((IPEndPoint)_connection.LocalEndPoint!).Address.GetAddressBytes();
        localIpBytes.CopyTo(bytesToHash, 30);

        hash = md5Hasher.ComputeHash(bytesToHash);

        // Sent parameters: the 16-byte MD5 hash at 0, the user name at 16, and the local address
        // at 32.
        hash.CopyTo(paramBytes, 0);
        userBytes_Admin.CopyTo(paramBytes, 16);
        localIpBytes.CopyTo(paramBytes, 32);

        var loginResult = await SendCmdAsync<byte[]>(cancellationToken, 1, (ushort)Cmd.SetSIPPasswordAndLogin, "Set_" + Enum.GetName(typeof(Cmd), Cmd.SetSIPPasswordAndLogin), paramBytes);
        switch (loginResult)
        {
            case CommResults.Success:
                {
                    // Keeps a command built from the same parameters; a non-null _loginCmd is what
                    // EnsureAccessPermitted treats as logged in.
                    _loginCmd = _rallaRenCmdFactory.Create(1, (ushort)Cmd.SetSIPPasswordAndLogin, paramBytes, null);
                    _logger.LogInformation($"{functionName}: Login successful");
                    break;
                }
            // A closed connection is reported apart from other failures, which are logged as a
            // probable wrong password.
            case CommResults.ConnFailed:    // TCP connection closed
                _loginCmd = null;
                _logger.LogError($"{functionName}: Failed to login (Connection Error)");
                break;
            default:
                {
                    _loginCmd = null;
                    _logger.LogWarning($"{functionName}: Login failed (Wrong password?)");
                    break;
                }
        }

        return loginResult;
    }

    // Get the unique session id, which is sent with every WP command
    protected async Task<CommandResult<byte[]>> GetSessionID(CancellationToken cancellationToken)
    {
        // On failure the returned value is null, so callers must check CommResult before reading
        // Value.
        var sessionResult = await SendCmdAsync<byte[]>(cancellationToken, 0, (ushort)Cmd.SIPSessionID, "Get_" + Enum.GetName(typeof(Cmd), Cmd.SIPSessionID));
        if (sessionResult.CommResult != CommResults.Success)
            return new CommandResult<byte[]>(sessionResult.CommResult, null);
        return new CommandResult<byte[]>(sessionResult.CommResult, sessionResult.Result);
    }
}
