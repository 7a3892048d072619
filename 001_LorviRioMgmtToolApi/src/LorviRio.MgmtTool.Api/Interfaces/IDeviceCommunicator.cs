using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Interfaces;

/// <summary>
/// Represents a RallaRen communication handle.
/// </summary>
public interface IDeviceCommunicator {
    /// <summary>
    /// IsHubConnection marks handles that reach the device through a hub connection.
    /// </summary>
    bool Connected { get; }
    bool IsHubConnection { get; }
    /// <summary>
    /// Settable. SendCmdAsync reuses the connection when its previous use is within the given
    /// timeout, so this value must stay current.
    /// </summary>
    DateTime LastUsed { get; set; }
    /// <summary>
    /// The compiler fills caller with the calling member's name. Pass it explicitly only to
    /// override that name.
    /// </summary>
    Task<bool> Connect(CancellationToken cancellationToken, [CallerMemberName] string caller = "");
    /// <summary>
    /// reason is optional and null by default.
    /// </summary>
    Task Disconnect(string reason = null);

    /// <summary>
    /// Send version command.
    /// Connection to the device will be created if it's not existing yet and is not disposed.
    /// <br/> 
    /// When an exception occurs or the cancellationToken is requested after the connection got established and the command was send it will be disposed immediately.
    /// Otherwise the connection will be disposed after the custom timeout expires.
    /// If no timeout is set the connection will be disposed immediately.
    /// </summary>
    /// <param name="header">The command header</param>
    /// <param name="cmdName">The reference name of the command to log. E.g.: CB_CMD_PING</param>
    /// <param name="timeout">When the previous use of the connection is less or equal to this value the connection will be reused timeot will be overwritten </param>
    Task<CommResults> SendCmdAsync(CancellationToken cancellationToken, ushort header, ushort command, string cmdName, int? timeout = null, byte[] tag = null);

    /// <inheritdoc cref="SendCmdAsync(CancellationToken, ushort, ushort, string, int?, byte[])"/>
    /// <typeparam name="R">The expected type of the response.</typeparam>
    Task<WPResult<R>> SendCmdAsync<R>(CancellationToken cancellationToken, ushort header, ushort command, string cmdName, int? timeout = null, byte[] tag = null);

    /// <inheritdoc cref="SendCmdAsync(CancellationToken, ushort, ushort, string, int?, byte[])"/>
    /// <typeparam name="P">The type of the parameter object to serilaize.</typeparam>
    Task<CommResults> SendCmdAsync<P>(CancellationToken cancellationToken, ushort header, ushort command, string cmdName, P param, int? timeout = null, byte[] tag = null);

    /// <inheritdoc cref="SendCmdAsync(CancellationToken, ushort, ushort, string, int?, byte[])"/>
    /// <typeparam name="P">The type of the parameter object to serilaize.</typeparam>
    /// <typeparam name="R">The expected type of the response.</typeparam>
    Task<WPResult<R>> SendCmdAsync<P, R>(CancellationToken cancellationToken, ushort header, ushort command, string cmdName, P param, int? timeout = null, byte[] tag = null);

    /// <inheritdoc cref="SendCmdAsync{P, R}(CancellationToken, ushort, ushort, string, P, int?, byte[])"/>
    /// <typeparam name="V">The expected type of the response after its first byte.</typeparam>
    Task<WPResult<R, V>> SendCmdAsync<P, R, V>(CancellationToken cancellationToken, ushort header, ushort command, string cmdName, P param, int? timeout = null, byte[] tag = null);

    /// <summary>
    /// Both flags default to false, so a plain call neither adds a tag nor treats the device as in
    /// standby. credentials are always passed.
    /// </summary>
    Task<AccessPermittedResult> EnsureAccessPermitted(CancellationToken cancellationToken, LoginCredentials credentials, bool includeTag = false, bool deviceInStandby = false);
    /// <summary>
    /// Queries the device, so it takes a cancellation token like the send methods.
    /// </summary>
    Task<bool> IsAdminPinRequired(CancellationToken cancellationToken, bool includeTag = false);
    /// <summary>
    /// Synchronous decision per header and command pair; both are ushort values from 0 to 65535.
    /// </summary>
    bool ShouldFireAndForget(ushort header, ushort command);
}
