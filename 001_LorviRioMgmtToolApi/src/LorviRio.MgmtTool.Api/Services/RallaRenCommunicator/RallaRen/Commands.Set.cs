/*
 * Sends "set" commands to a device through _rallaRenComm.SendCmdAsync, passing a header value, a
 * Cmd code and a log name built as "Set_" plus the Cmd enum name. Most payloads are one enum value
 * cast to a byte, while the admin message and diagnostics commands assemble a byte array here. The
 * power and screensaver setters also record a successful result in the device history through
 * AddToHistory when addToHistory is true.
 */
using Microsoft.Extensions.Configuration;
using Serilog.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.RallaRen;
using Microsoft.AspNetCore.Routing;
using LorviRio.MgmtTool.Shared.Helpers;
using static LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRenCommunicator;
using Microsoft.AspNetCore.SignalR;
using Microsoft.OpenApi.Any;
using Microsoft.AspNetCore.StaticFiles;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.OpenApi.Extensions;
using Newtonsoft.Json;
using System.Reactive.Linq;
using Microsoft.Extensions.Logging;

namespace LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen
{
    public partial class Commands
    {
        /// <summary>
        /// Payload layout is action byte, type byte, four length bytes, then the message; for
        /// content "Hi" the payload is 8 bytes with length 2 at offsets 2 to 5.
        /// </summary>
        public async Task<CommResults> CBAdminMessage_Set(CancellationToken cancellationToken, Device dev, CBAdminMessageType type, CBAdminMessageAction action, string messageContent)
        {
            ushort header = 0x0B01;

            if (type == CBAdminMessageType.CustomContent)
            {
                // Custom content is percent-escaped before encoding, so the sent length counts
                // escaped bytes; a space becomes "%20", three bytes instead of one.
                messageContent = Uri.EscapeDataString(messageContent);
            }

            // The length is taken from the UTF-8 byte count, not the character count, so
            // multi-byte characters are counted correctly.
            byte[] messageContendBytes = Encoding.UTF8.GetBytes(messageContent);
            byte[] messageLenght = BinaryHelper.Int2Be(messageContendBytes.Length);
            // The six leading bytes cover action, type and the big-endian length that Int2Be
            // produces and that is copied at offset 2.
            byte[] payload = new byte[6 + messageContendBytes.Length];
            payload[0] = (byte)action;
            payload[1] = (byte)type;
            messageLenght.CopyTo(payload, 2);
            messageContendBytes.CopyTo(payload, 6);
            return await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken, dev, header, (ushort)Cmd.CBAdminMessage, $"Set_{Enum.GetName(typeof(Cmd), Cmd.CBAdminMessage)}", payload);
        }

        #region CB_GENERATE_LOGFILE 0xCC96
        public async Task<CommResults> CBGenerateLogfile_Set(CancellationToken cancellationToken, Device dev, CBGenerateLogfileAction action)
        {
            ushort header = 9;
            Cmd cmd = Cmd.CBGenerateLogfile;
            // The action enum is cast to a single byte, so only its low eight bits are sent.
            return await _rallaRenComm.SendCmdAsync(cancellationToken, dev, header, (ushort)cmd, $"Set_{Enum.GetName(typeof(Cmd), cmd)}", (Byte)action);
        }
        #endregion

        #region CB_POWER 0xCB0C
        public async Task<CommResults> CBPower_Set(CancellationToken cancellationToken, Device dev, CBPower power, bool addToHistory = true)
        {
            ushort header = 9;
            Cmd cmd = Cmd.CBPower;
            CommResults result = await _rallaRenComm.SendCmdAsync(cancellationToken, dev, header, (ushort)cmd, $"Set_{Enum.GetName(typeof(Cmd), cmd)}", (Byte)power);

            // Failed sends and callers passing addToHistory false leave the history untouched.
            if (result == CommResults.Success && addToHistory)
            {
                AddToHistory(dev, typeof(CommandResult<CBPower>), new CommandResult<CBPower>(result, power));
            }
            return result;
        }
        #endregion

        #region CB_SCREENSAVER_STATE 0xCD00

        public async Task<CommResults> SetCBScreensaverState(CancellationToken cancellationToken, Device dev, bool addToHistory = true)
        {
            // The state sent is fixed to ScreensaverIdle; callers cannot choose another value.
            CBScreensaverState param = CBScreensaverState.ScreensaverIdle;

            ushort header = 13;
            Cmd cmd = Cmd.CBScreensaverState;
            CommResults result = await _rallaRenComm.SendCmdAsync(cancellationToken, dev, header, (ushort)cmd, $"Set_{Enum.GetName(typeof(Cmd), cmd)}", (Byte)param);

            if (result == CommResults.Success && addToHistory)
            {
                AddToHistory(dev, typeof(CommandResult<CBScreensaverState>), new CommandResult<CBScreensaverState>(result, param));
            }
            return result;
        }

        #endregion

        #region CB_UI_TIMEOUT_STATE 0x444D

        public async Task<CommResults> CBUITimeoutState_Set(CancellationToken cancellationToken, Device dev, CBGenerateLogfileAction action)
        {
            ushort header = 9;
            Cmd cmd = Cmd.CBUITimeoutState;
            // The action value is sent as one byte under the CBUITimeoutState command code.
            return await _rallaRenComm.SendCmdAsync(cancellationToken, dev, header, (ushort)cmd, $"Set_{Enum.GetName(typeof(Cmd), cmd)}", (Byte)action);
        }

        #endregion

        #region CB_REBOOT 0xCCF5
        public async Task<CommResults> Reboot_Set(CancellationToken cancellationToken, Device dev, CBRebootAction action)
        {
            ushort header = 9;
            Cmd cmd = Cmd.CBRebootAction;
            return await _rallaRenComm.SendCmdAsync(cancellationToken, dev, header, (ushort)cmd, $"Set_{Enum.GetName(typeof(Cmd), cmd)}", (Byte)action);
        }

        #endregion

        #region DIAGNOSTICS_PRELOAD_ERROR_CODE_NOT_OK
        public async Task<CommandResult<bool>> DiagnosticsPreloadErrorCodeAction_Set(CancellationToken cancellationToken, Device dev, Cmd command, RallaRenErrors error, ushort? waitTime = null)
        {
            // The payload is the error byte, optionally followed by the two wait time bytes, so it
            // is 1 or 3 bytes long.
            List<Byte> cmdBytes = new List<byte>() { (byte)error };
            if (waitTime != null)
            {
                // BitConverter uses host byte order, unlike the big-endian length above; on a
                // little-endian host 500 becomes 0xF4 0x01.
                cmdBytes.AddRange(BitConverter.GetBytes(waitTime.Value));
            }

            // The command code comes from the caller, so the same method serves any diagnostics
            // command that accepts this payload.
            CommResults result = await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken, dev, (ushort)137, (ushort)command, $"Set_{Enum.GetName(typeof(Cmd), command)}", cmdBytes.ToArray());

            // The bool only mirrors whether the send succeeded; the raw CommResults is kept
            // alongside it.
            return new CommandResult<bool>(result, result == CommResults.Success);
        }
        #endregion

        #region SetVZPower 0x30



        public async Task<CommResults> SetVZPower(CancellationToken cancellationToken, Device dev, VZPowerParam param, bool addToHistory = true)
        {
            // The range check relies on the enum order from Off to Toggle; an out-of-range value
            // is logged and rejected without contacting the device.
            if (param < VZPowerParam.Off || param > VZPowerParam.Toggle)
            {
                _logger.LogDebug($"{nameof(SetVZPower)}: Invalid Power command parameter ({param})");
                return CommResults.InvalidParameterValue;
            }

            CommResults result = await _rallaRenComm.SendCmdAsync<byte>(cancellationToken, dev, (ushort)1, (ushort)Cmd.VZPower, $"Set_{Enum.GetName(typeof(Cmd), Cmd.VZPower)}", (Byte)param);

            if (result == CommResults.Success && addToHistory)
            {
                // For On and Off the new state follows from param and is mapped to VZPower
                // directly; only Toggle needs a read-back from the device.
                if (param == VZPowerParam.Toggle)
                    await GetVZPower(cancellationToken, dev); // records the state the toggle left
                else
                    AddToHistory(dev, typeof(CommandResult<VZPower>), new CommandResult<VZPower>(result, param == VZPowerParam.On ? VZPower.On : VZPower.Off));
            }
            return result;
        }

        #endregion
    }
}
