/*
 * Adapts the CB communicator's login flow to VZ2 devices, which log in with a password alone. An
 * admin PIN is never reported as required, and EnsureAccessPermitted goes straight to the
 * inherited TryLogin with the given credentials. Login sends the password as a single
 * SYS_LOGIN_LEVEL command. On success it keeps an equivalent command in _loginCmd, and on any
 * failure it clears that field.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.DeviceHub.CommandProcessing;
using LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.RallaRenCommunicator
{
    /// <summary>
    /// A RallaRen communicator that specially takes VZ - VersaZone - peculiarities into account.
    /// </summary>
    public class VZ2Communicator : CBCommunicator
    {
        public VZ2Communicator(
                ILogger<VZ2Communicator> logger,
                IServiceScopeFactory scopeFactory,
                Device deviceSnapshot,
                int timeout,
                IWebSocketConnectionManager socketConnectionManager,
                CommandResponseProcessor commandResponseProcessor,
                ICommandTagService commandTagService,
                IOptionsMonitor<LoggingConfig> loggingOptionsMonitor)
            : base(logger, scopeFactory, deviceSnapshot, timeout, socketConnectionManager, commandResponseProcessor, commandTagService, loggingOptionsMonitor)
        {
        }

        public override Task<bool> IsAdminPinRequired(CancellationToken cancellationToken, bool includeTag = false)
        {
            // Answered locally, without sending any command to the device.
            return Task.FromResult(false);
        }

        public override async Task<AccessPermittedResult> EnsureAccessPermitted(CancellationToken cancellationToken, LoginCredentials credentials, bool includeTag = false, bool deviceInStandby = false)
        {
            // The deviceInStandby argument is not used here, and the TryLogin result is passed
            // back unchanged.
            AccessPermittedResult loginResult = await TryLogin(credentials, cancellationToken, includeTag);
            return loginResult;
        }

        protected override async Task<CommResults> Login(CancellationToken cancellationToken, string? password, int? adminPin = null, bool includeTag = false)
        {
            string functionName = $"Login({_deviceAddress})";

            // A null or empty password returns NoLogin before anything is sent; this override does
            // not use adminPin.
            if (password == null || string.IsNullOrEmpty(password))
            {
                return CommResults.NoLogin;
            }

            // NOTE: Direct RallaRen login
            byte[] passwordUTF8 = System.Text.Encoding.UTF8.GetBytes(password);
            // The payload is one level byte followed by the UTF-8 password; for example, "abc"
            // gives four bytes: PLevel.passwLogin, 0x61, 0x62, 0x63.
            byte[] byteArray = new byte[1 + passwordUTF8.Length];
            byteArray[0] = (byte)PLevel.passwLogin;
            passwordUTF8.CopyTo(byteArray, 1);

            CommResults result = await SendCmdAsync(
                cancellationToken: cancellationToken,
                header: (ushort)CommTxRxTypes.WT_0009,
                command: (ushort)CommIDs.SYS_LOGIN_LEVEL,
                cmdName: "Set_VZ2_LoginLevel",
                param: byteArray);

            if (result == CommResults.Success)
            {
                // Built from the same header, command id and payload that were just sent, so
                // _loginCmd holds exactly the login that succeeded.
                _loginCmd = _rallaRenCmdFactory.Create((ushort)CommTxRxTypes.WT_0009, (ushort)CommIDs.SYS_LOGIN_LEVEL, byteArray, null);
                _logger.LogDebug("{functionName}: Login successful", functionName);
            }
            else
            {
                // Cleared on every failure, so no earlier successful login command stays stored.
                _loginCmd = null;
                // Only CommunicationError is logged as an error; every other non-success result is
                // logged as a probable wrong password.
                if (result == CommResults.CommunicationError)
                {
                    _logger.LogError("{functionName}: Failed to login (Connection Error)", functionName);
                }
                else
                {
                    _logger.LogWarning("{functionName}: Login failed (Wrong password?)", functionName);
                }
            }

            return result;
        }
    }
}
