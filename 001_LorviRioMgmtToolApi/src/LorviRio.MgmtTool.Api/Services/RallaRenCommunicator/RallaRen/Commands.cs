/*
 * Turns named device operations into single requests sent through the injected communicator and
 * converts each raw reply into a typed result. Every getter calls SendCmdAsync with 0x00 and a Cmd
 * code and, on failure, returns the failing CommResult with a fallback value (empty string,
 * IPAddress.None, 0 or an Undefined level). Every setter sends with a nonzero leading argument and
 * returns only the CommResult. VZLogin chains GetVZSessionID, an MD5 digest and a login send.
 * GetVZPower can also record its result in a per-device history kept in this instance, which
 * AddToHistory and GetHistoryResponse share.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.RallaRen;
using LorviRio.MgmtTool.Api.Interfaces;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Concurrent;

namespace LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen
{
    public partial class Commands
    {
        private readonly ILogger<Commands> _logger;
        private readonly IRallaRenCommunicator _rallaRenComm;
        private readonly IRallaRenCommandFactory _rallaRenCmdFactory;
        private readonly IOptionsMonitor<RallaRenCommunicatorConfig> _rallaRenOptionsMonitor;
        /// <summary>
        /// Per-device command history keyed by DeviceId; an entry is created on the first
        /// AddToHistory for that device and lives as long as this instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, Dal.Models.Unmapped.CommandHistory> _commandHistory = new();

        /// <summary>
        /// Only stores the injected services; the options monitor is kept but not read by any
        /// method here.
        /// </summary>
        public Commands(ILogger<Commands> logger, IRallaRenCommunicator rallaRenComm, IRallaRenCommandFactory rallaRenCmdFactory, IOptionsMonitor<RallaRenCommunicatorConfig> optionsMonitor)
        {
            _logger = logger;
            _rallaRenComm = rallaRenComm;
            _rallaRenCmdFactory = rallaRenCmdFactory;
            _rallaRenOptionsMonitor = optionsMonitor;
        }

        /// <summary>
        /// Creates the device's history on first use, then pushes the result under the given type;
        /// a null cmdResult is passed through to Push unchanged.
        /// </summary>
        public void AddToHistory(Dal.Models.Device device, Type t, object? cmdResult)
        {
            if (!_commandHistory.TryGetValue(device.DeviceId, out var history))
            {
                history = new Dal.Models.Unmapped.CommandHistory();
                _commandHistory.AddOrUpdate(device.DeviceId, history, (key, oldHistoryItem) => history);
            }

            history.Push(t, cmdResult);
        }

        /// <summary>
        /// Returns default(T) when nothing was ever pushed for this device; otherwise the lookup is
        /// left entirely to the history's Get&lt;T&gt;.
        /// </summary>
        public T? GetHistoryResponse<T>(Dal.Models.Device device)
        {
            if (!_commandHistory.TryGetValue(device.DeviceId, out var history))
            {
                return default;
            }

            return history.Get<T>();
        }

        /// <summary>
        /// The string reply is returned as is on Success; any other outcome yields string.Empty
        /// together with the communicator's CommResult.
        /// </summary>
        public async Task<CommandResult<string>> GetVZModel(CancellationToken cancellationToken, Dal.Models.Device dev)
        {
            WPResult<string> cmdResult = await _rallaRenComm.SendCmdAsync<string>(cancellationToken, dev, 0x00, (ushort)Cmd.VZModel, $"Get_{Enum.GetName(typeof(Cmd), Cmd.VZModel)}");

            if (cmdResult.CommResult == CommResults.Success)
            {
                return new CommandResult<string>(cmdResult.CommResult, cmdResult.Result);
            }

            return new CommandResult<string>(cmdResult.CommResult, string.Empty);
        }

        public async Task<CommandResult<string>> GetVZModelDisplay(CancellationToken cancellationToken, Dal.Models.Device dev)
        {
            WPResult<string> cmdResult = await _rallaRenComm.SendCmdAsync<string>(cancellationToken, dev, 0x00, (ushort)Cmd.VZModelDisplay, $"Get_{Enum.GetName(typeof(Cmd), Cmd.VZModelDisplay)}");

            if (cmdResult.CommResult == CommResults.Success)
            {
                return new CommandResult<string>(cmdResult.CommResult, cmdResult.Result);
            }

            return new CommandResult<string>(cmdResult.CommResult, string.Empty);
        }

        public async Task<CommandResult<string>> GetVZDescription(CancellationToken cancellationToken, Dal.Models.Device dev)
        {
            WPResult<string> cmdResult = await _rallaRenComm.SendCmdAsync<string>(cancellationToken, dev, 0x00, (ushort)Cmd.VZDescription, $"Get_{Enum.GetName(typeof(Cmd), Cmd.VZDescription)}");

            if (cmdResult.CommResult == CommResults.Success)
            {
                return new CommandResult<string>(cmdResult.CommResult, cmdResult.Result);
            }

            return new CommandResult<string>(cmdResult.CommResult, string.Empty);
        }

        public async Task<CommandResult<string>> GetVZBuildnumber(CancellationToken cancellationToken, Dal.Models.Device dev)
        {
            WPResult<string> cmdResult = await _rallaRenComm.SendCmdAsync<string>(cancellationToken, dev, 0x00, (ushort)Cmd.VZBuildnumber, $"Get_{Enum.GetName(typeof(Cmd), Cmd.VZBuildnumber)}");

            if (cmdResult.CommResult == CommResults.Success)
            {
                return new CommandResult<string>(cmdResult.CommResult, cmdResult.Result);
            }

            return new CommandResult<string>(cmdResult.CommResult, string.Empty);
        }

        /// <summary>
        /// The reply bytes go straight to the IPAddress constructor, which accepts 4 bytes (IPv4)
        /// or 16 bytes (IPv6) and throws ArgumentException for any other length.
        /// </summary>
        public async Task<CommandResult<IPAddress>> GetVZIpAddress(CancellationToken cancellationToken, Dal.Models.Device dev)
        {
            WPResult<byte[]> cmdResult = await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken, dev, 0x00, (ushort)Cmd.VZIpAddress, $"Get_{Enum.GetName(typeof(Cmd), Cmd.VZIpAddress)}");

            if (cmdResult.CommResult == CommResults.Success)
            {
                return new CommandResult<IPAddress>(cmdResult.CommResult, new IPAddress(cmdResult.Result));
            }

            return new CommandResult<IPAddress>(cmdResult.CommResult, IPAddress.None);
        }

        /// <summary>
        /// Failure returns 0, so a caller must check CommResult before treating 0 as a serial.
        /// </summary>
        public async Task<CommandResult<uint>> GetVZSerialNumber(CancellationToken cancellationToken, Dal.Models.Device dev)
        {
            WPResult<byte[]> cmdResult = await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken, dev, 0x00, (ushort)Cmd.VZSerial, $"Get_{Enum.GetName(typeof(Cmd), Cmd.VZSerial)}");

            if (cmdResult.CommResult == CommResults.Success)
            {
                // The reply is reversed in place before BitConverter reads it, so on a
                // little-endian host the received bytes are read most-significant first: 00 00 01
                // 02 becomes 02 01 00 00 and reads as 0x00000102 = 258.
                Array.Reverse(cmdResult.Result);
                return new CommandResult<uint>(cmdResult.CommResult, BitConverter.ToUInt32(cmdResult.Result));
            }

            return new CommandResult<uint>(cmdResult.CommResult, 0);
        }

        public async Task<CommandResult<string>> GetVZFWVersion(CancellationToken cancellationToken, Dal.Models.Device dev)
        {
            WPResult<string> cmdResult = await _rallaRenComm.SendCmdAsync<string>(cancellationToken, dev, 0x00, (ushort)Cmd.VZFirmware, $"Get_{Enum.GetName(typeof(Cmd), Cmd.VZFirmware)}");

            if (cmdResult.CommResult == CommResults.Success)
            {
                return new CommandResult<string>(cmdResult.CommResult, cmdResult.Result);
            }

            return new CommandResult<string>(cmdResult.CommResult, string.Empty);
        }

        /// <summary>
        /// Both defaults (Undefined, not logged in) are returned unless the reply decodes cleanly.
        /// </summary>
        public async Task<CommandResult<VZSIPAccessLevel, bool>> GetVZSIPLoginState(CancellationToken cancellationToken, Dal.Models.Device dev)
        {
            VZSIPAccessLevel accessLevel = VZSIPAccessLevel.Undefined;
            bool loggedIn = false;

            WPResult<byte> cmdResult = await _rallaRenComm.SendCmdAsync<byte>(cancellationToken, dev, 0x00, (ushort)Cmd.VZSIPLoginState, $"Get_{Enum.GetName(typeof(Cmd), Cmd.VZSIPLoginState)}");
            if (cmdResult.CommResult == CommResults.Success)
            {
                // Bit 0 of the reply byte is the logged-in flag.
                if ((cmdResult.Result & 1) != 0)
                {
                    loggedIn = true;
                }

                // Bits 1 and 2 carry the access level: reply 0x05 gives loggedIn true and (0x05 &
                // 0x06) >> 1 = 2.
                int access = (cmdResult.Result & 0x06) >> 1;
                if (Enum.IsDefined(typeof(VZSIPAccessLevel), access))
                {
                    accessLevel = (VZSIPAccessLevel)(byte)access;
                }
                else
                {
                    _logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, "GetVZSIPLoginState", cmdResult.Result);
                    // An undefined level downgrades the result to QueryFailed while loggedIn keeps
                    // whatever bit 0 said.
                    cmdResult.CommResult = CommResults.QueryFailed;
                }
            }

            return new CommandResult<VZSIPAccessLevel, bool>(cmdResult.CommResult, accessLevel, loggedIn);
        }

        /// <summary>
        /// addToHistory lets a caller poll power without touching the history.
        /// </summary>
        public async Task<CommandResult<VZPower>> GetVZPower(CancellationToken cancellationToken, Dal.Models.Device dev, bool addToHistory = true)
        {
            var cmdResult = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken, dev, 0x00, (ushort)Cmd.VZPower, $"Get_{Enum.GetName(typeof(Cmd), Cmd.VZPower)}");

            // Only an exact match with PowerOn counts as on; any other value, and any failed send,
            // is reported as PowerOff, so CommResult tells a real off apart from an error.
            bool res = cmdResult.CommResult == CommResults.Success && cmdResult.Result == (uint)VZPower.PowerOn;
            var retVal = new CommandResult<VZPower>(cmdResult.CommResult, res ? VZPower.PowerOn : VZPower.PowerOff);

            if (addToHistory)
            {
                // Stored under the type CommandResult<VZPower>, so
                // GetHistoryResponse<CommandResult<VZPower>> is the matching read.
                AddToHistory(dev, typeof(CommandResult<VZPower>), retVal);
            }

            return retVal;
        }

        public async Task<CommandResult<uint>> GetVZEthernetMode(CancellationToken cancellationToken, Dal.Models.Device dev)
        {
            uint result = 0;
            WPResult<uint> cmdResult = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken, dev, 0x00, (ushort)Cmd.VZNetworkLANMode, $"Get_{Enum.GetName(typeof(Cmd), Cmd.VZNetworkLANMode)}");

            if (cmdResult.CommResult == CommResults.Success)
            {
                // Accepted values are 0 through 8 inclusive; 9 or more is logged, reported as
                // QueryFailed and returned as 0.
                if (cmdResult.Result <= 8u)
                {
                    result = cmdResult.Result;
                }
                else
                {
                    _logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, "GetVZEthernetMode", cmdResult.Result);
                    cmdResult.CommResult = CommResults.QueryFailed;
                }
            }

            return new CommandResult<uint>(cmdResult.CommResult, result);
        }

        /// <summary>
        /// On failure the returned 0 is indistinguishable from a device reply of 0 except through
        /// CommResult.
        /// </summary>
        public async Task<CommandResult<uint>> GetVZFWUploadEraseFlash(CancellationToken cancellationToken, Dal.Models.Device dev)
        {
            WPResult<uint> cmdResult = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken, dev, 0x00, (ushort)Cmd.VZFWUploadEraseFlash, $"Get_{Enum.GetName(typeof(Cmd), Cmd.VZFWUploadEraseFlash)}");

            if (cmdResult.CommResult == CommResults.Success)
            {
                return new CommandResult<uint>(cmdResult.CommResult, cmdResult.Result);
            }

            return new CommandResult<uint>(cmdResult.CommResult, 0);
        }

        /// <summary>
        /// Sends a one-byte 0x00 payload; the erase, start, data and stop setters below each
        /// perform one send and leave sequencing to their callers.
        /// </summary>
        public async Task<CommResults> SetVZFWUploadEraseFlash(CancellationToken cancellationToken, Dal.Models.Device dev)
        {
            CommResults result = await _rallaRenComm.SendCmdAsync<byte>(cancellationToken, dev, 0x01, (ushort)Cmd.VZFWUploadEraseFlash, $"Set_{Enum.GetName(typeof(Cmd), Cmd.VZFWUploadEraseFlash)}", 0x00);
            return result;
        }

        /// <summary>
        /// filesize is sent as the uint payload of the start command.
        /// </summary>
        public async Task<CommResults> SetVZFWUploadDataStart(CancellationToken cancellationToken, Dal.Models.Device dev, uint filesize)
        {
            CommResults result = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken, dev, 0x01, (ushort)Cmd.VZFWUploadDataStart, $"Set_{Enum.GetName(typeof(Cmd), Cmd.VZFWUploadDataStart)}", filesize);
            return result;
        }

        /// <summary>
        /// Sends one data block as given, using 0x05 where the other setters use 0x01; timeout is
        /// passed through, and null leaves the communicator's own choice in place.
        /// </summary>
        public async Task<CommResults> SetVZFWUploadData(CancellationToken cancellationToken, Dal.Models.Device dev, byte[] data, int? timeout = null)
        {
            CommResults result = await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken, dev, 0x05, (ushort)Cmd.VZFWUploadData, $"Set_{Enum.GetName(typeof(Cmd), Cmd.VZFWUploadData)}", data, timeout);
            return result;
        }

        public async Task<CommResults> SetVZFWUploadDataStop(CancellationToken cancellationToken, Dal.Models.Device dev)
        {
            CommResults result = await _rallaRenComm.SendCmdAsync<byte>(cancellationToken, dev, 0x01, (ushort)Cmd.VZFWUploadDataStop, $"Set_{Enum.GetName(typeof(Cmd), Cmd.VZFWUploadDataStop)}", 0x00);
            return result;
        }
        
        public async Task<CommResults> SetVZFWDowngrade(CancellationToken cancellationToken, Dal.Models.Device dev)
        {
            CommResults result = await _rallaRenComm.SendCmdAsync<byte>(cancellationToken, dev, 0x01, (ushort)Cmd.VZFWDowngrade, $"Set_{Enum.GetName(typeof(Cmd), Cmd.VZFWDowngrade)}", 0x00);
            return result;
        }

        /// <summary>
        /// VZLogin reads this value to build its digest, so a failure here also ends a login
        /// attempt.
        /// </summary>
        public async Task<CommandResult<uint>> GetVZSessionID(CancellationToken cancellationToken, Dal.Models.Device dev)
        {
            WPResult<uint> cmdResult = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken, dev, 0x00, (ushort)Cmd.VZSessionID, $"Get_{Enum.GetName(typeof(Cmd), Cmd.VZSessionID)}");

            if (cmdResult.CommResult == CommResults.Success)
            {
                return new CommandResult<uint>(cmdResult.CommResult, cmdResult.Result);
            }

            return new CommandResult<uint>(cmdResult.CommResult, 0);
        }

        /// <summary>
        /// The flag is encoded as one byte, 0x01 when true and 0x00 when false.
        /// </summary>
        public async Task<CommResults> SetVZFFactoryReset(CancellationToken cancellationToken, Dal.Models.Device dev, bool includeMemoryAndXmlFiles = true)
        {
            CommResults result = await _rallaRenComm.SendCmdAsync<byte>(cancellationToken, dev, 0x01, (ushort)Cmd.VZFactoryReset, $"Set_{Enum.GetName(typeof(Cmd), Cmd.VZFactoryReset)}", (byte)(includeMemoryAndXmlFiles ? 0x01 : 0x00));
            return result;
        }

        public async Task<CommResults> SetVZDescription(CancellationToken cancellationToken, Dal.Models.Device dev, string description)
        {
            // Encoding.ASCII replaces each character outside ASCII with '?', so non-ASCII
            // description text reaches the device altered.
            byte[] ByteArray = Encoding.ASCII.GetBytes(description);

            CommResults result = await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken, dev, 0x01, (ushort)Cmd.VZDescription, $"Set_{Enum.GetName(typeof(Cmd), Cmd.VZDescription)}", ByteArray);
            return result;
        }

        /// <summary>
        /// Returns the device's CommResult and, on success, a command built from the same 36 login
        /// bytes; every failure path returns a null command.
        /// </summary>
        public async Task<CommandResult<RallaRenCommand>> VZLogin(CancellationToken cancellationToken, Dal.Models.Device dev, string password)
        {
            string functionName = "VZLogin";
            // Sent layout: MD5 digest at 0-15, username at 16-20, address at 32-35.
            byte[] param = new byte[36];
            byte[] sessionIdBytes = new byte[4];

            CommandResult<uint> sessionResult = await GetVZSessionID(cancellationToken, dev);
            if (sessionResult.CommResult != CommResults.Success)
            {
                return new CommandResult<RallaRenCommand>(sessionResult.CommResult, null);
            }

            uint sessionId = sessionResult.Value;
            // The session ID is split most-significant byte first, so 0x01020304 becomes 01 02 03
            // 04.
            sessionIdBytes[0] = (byte)((sessionId & 0xff000000) >> 24);
            sessionIdBytes[1] = (byte)((sessionId & 0x00ff0000) >> 16);
            sessionIdBytes[2] = (byte)((sessionId & 0x0000ff00) >> 8);
            sessionIdBytes[3] = (byte)((sessionId & 0x000000ff) >> 0);

            // Digest input layout: session ID at 0-3, username at 4, password from 20 up to the
            // address that starts at 30.
            byte[] byteArray = new byte[34];
            sessionIdBytes.CopyTo(byteArray, 0);

            // The username is fixed; it is included both in the hashed buffer and in plain form in
            // param.
            byte[] usernameArray = Encoding.ASCII.GetBytes("admin");
            usernameArray.CopyTo(byteArray, 4);

            byte[] passwordArray = Encoding.ASCII.GetBytes(password);
            // CopyTo throws ArgumentException if the password's bytes run past the end of the
            // 34-byte buffer, which happens for passwords longer than 14 bytes.
            passwordArray.CopyTo(byteArray, 20);

            byte[] addressArray = new byte[4];
            // dev.Address must parse as an IP literal; a host name ends the login with QueryFailed
            // before anything is sent.
            if (!IPAddress.TryParse(dev.Address, out IPAddress? ipAddress))
            {
                _logger.LogError(functionName + ": Failed to login (Address is not an IP address)");
                return new CommandResult<RallaRenCommand>(CommResults.QueryFailed, null);
            }
            // Only an IPv4 address's 4 bytes fit at offset 30 here and at 32 in param; the 16
            // bytes of an IPv6 address would make CopyTo throw.
            addressArray = ipAddress.GetAddressBytes();
            addressArray.CopyTo(byteArray, 30);

            MD5 md5Hasher = MD5.Create();
            // The device receives the MD5 of session, user, password and address rather than the
            // password itself.
            byte[] md5Hash = md5Hasher.ComputeHash(byteArray);
            md5Hash.CopyTo(param, 0);
            usernameArray.CopyTo(param, 16);
            addressArray.CopyTo(param, 32);

            RallaRenCommand? loginCmd = null;
            CommResults commResult = await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken, dev, 0x01, (ushort)Cmd.VZLogin, $"Set_{Enum.GetName(typeof(Cmd), Cmd.VZLogin)}", param);
            if (commResult == CommResults.Success)
            {
                // Built only after the device accepted the login.
                loginCmd = _rallaRenCmdFactory.Create(0x01, (ushort)Cmd.VZLogin, param, null);
                _logger.LogInformation(functionName + ": Login successful");
            }
            else
            {
                loginCmd = null;
                // NoConnection is logged as a connection error; every other non-success result is
                // logged as a probable wrong password.
                if (commResult == CommResults.NoConnection)
                {
                    _logger.LogError(functionName + ": Failed to login (Connection Error)");
                }
                else
                {
                    _logger.LogWarning(functionName + ": Login failed (Wrong password?)");
                }
            }

            return new CommandResult<RallaRenCommand>(commResult, loginCmd);
        }

        public async Task<CommResults> SetVZ2Power(CancellationToken cancellationToken, Dal.Models.Device dev, VZPowerParam param)
        {
            // Rejects values outside the PowerOff..PowerToggle range of the enum's numeric order
            // with QueryFailed, without any send.
            if (param < VZPowerParam.PowerOff || param > VZPowerParam.PowerToggle)
            {
                _logger.LogDebug(nameof(SetVZ2Power) + $": Invalid Power command parameter ({param})");
                return CommResults.QueryFailed;
            }

            // The enum value is narrowed to a byte, so the accepted range must fit in 0-255.
            CommResults result = await _rallaRenComm.SendCmdAsync<byte>(cancellationToken, dev, 0x09, (ushort)Cmd.VZ2Power, $"Set_{Enum.GetName(typeof(Cmd), Cmd.VZ2Power)}", (byte)param);
            return result;
        }
    }
}
