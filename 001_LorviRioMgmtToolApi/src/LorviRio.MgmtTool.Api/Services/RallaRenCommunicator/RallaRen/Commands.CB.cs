using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.RallaRen;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Shared;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using System.Net.Sockets;
using LorviRio.MgmtTool.Api.Helpers;
using System.Reactive;
using Newtonsoft.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.SignalR;
using System.Data;
using System.Reactive.Subjects;
using Stateless;
using LorviRio.MgmtTool.Api.Hubs;

namespace LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen
{
    public partial class Commands
    {
        /// <summary>
        /// Reads the screensaver block. Reply layout, multi-byte fields high byte first: bytes 0-2
        /// flags, 3-4 StandbyDelay, 5-6 ScreenOffDelay, 7-8 URL length n, then n ASCII URL bytes,
        /// then Autostart, KeepFiles and a two-byte AutostartDelay.
        /// </summary>
        public async Task<CommandResult<CBScreensaverSettings>> GetCBScreensaverSettings(
            // input values   
            CancellationToken cancellationToken,
            Device dev)
        {
            var functionName = "GetCBScreensaverSettings";
            CBScreensaverSettings? result = default;

            var resultSub = await _rallaRenComm.SendCmdAsync<byte[]>(
                cancellationToken, dev,
                0x0008, (ushort)Cmd.Screensaver,
                "Get_" + Cmd.Screensaver.ToString());

            if (resultSub.CommResult == CommResults.OK)
            {
                // 13 bytes is the smallest complete reply: 9 header bytes, an empty URL and the 4
                // trailing bytes.
                if (resultSub.Result.Length >= 13)
                {
                    // Only a byte of exactly 0x01 reads as true; any other value gives false. Each
                    // delay joins two bytes, e.g. 0x01, 0x2C gives 300.
                    result = new CBScreensaverSettings
                    {
                        //bool0=Standby   bool1=ScreenOff   bool2=Screensaver
                        Standby = resultSub.Result[0] == 0x01,
                        ScreenOff = resultSub.Result[1] == 0x01,
                        Screensaver = resultSub.Result[2] == 0x01,
                        //16b0=StandbyDelay    16b1=ScreenOffDelay
                        StandbyDelay = (Convert.ToUInt16(resultSub.Result[3]) << 8) + resultSub.Result[4],
                        ScreenOffDelay = (Convert.ToUInt16(resultSub.Result[5]) << 8) + resultSub.Result[6],
                    };

                    var resultStringIndex = 9;
                    // URL length, high byte first, e.g. 0x00, 0x14 gives 20.
                    var resultStringLength = (Convert.ToUInt16(resultSub.Result[7]) << 8) + resultSub.Result[8];

                    // The 4 covers Autostart, KeepFiles and the two AutostartDelay bytes after the
                    // URL, so with n = 20 the reply needs 33 bytes.
                    var minLength = resultStringIndex + resultStringLength + 4;
                    if (resultSub.Result.Length >= minLength)
                    {
                        // With n = 0 ScreensaverURL is left unset and the trailing fields start
                        // right at index 9.
                        if (resultStringLength > 0)
                        {
                            var resultString = new byte[resultStringLength];
                            Array.Copy(resultSub.Result, resultStringIndex, resultString, 0, resultStringLength);

                            result.ScreensaverURL = Encoding.ASCII.GetString(resultString);
                            // Moves past the URL so the trailing fields are read after it, e.g.
                            // from index 29 when n = 20.
                            resultStringIndex += resultStringLength;
                        }
                        result.Autostart = resultSub.Result[resultStringIndex] == 0x01;
                        result.KeepFiles = resultSub.Result[resultStringIndex + 1] == 0x01;
                        result.AutostartDelay = (Convert.ToUInt16(resultSub.Result[resultStringIndex + 2]) << 8) + resultSub.Result[resultStringIndex + 3];
                    }
                    else
                    {
                        _logger.LogError($"{functionName}: Reply must have at least {minLength} bytes but has {resultSub.Result.Length} bytes");
                        resultSub.CommResult = CommResults.ErrorInvalidReply;
                        // A short reply discards the partly filled object, so the caller gets no
                        // settings together with ErrorInvalidReply.
                        result = default;
                    }

                }
                else
                {
                    _logger.LogError($"{functionName}: Reply must have at least 12 bytes but has {resultSub.Result.Length} bytes");
                    resultSub.CommResult = CommResults.ErrorInvalidReply;
                    result = default;
                }
            }

            return new CommandResult<CBScreensaverSettings>(resultSub.CommResult, result);
        }

        /// <summary>
        /// Reads the PF1 feature packs. Only the last 8 reply bytes are used; any bytes before them
        /// are ignored.
        /// </summary>
        public async Task<CommandResult<PF1FeaturePack>> GetPF1FeaturePacks(
            // input values   
            CancellationToken cancellationToken,
            Device dev)
        {
            var functionName = "GetPF1FeaturePacks";

            var requestID = (byte)0x01;
            // None is returned whenever the exchange or the length check fails.
            var result = PF1FeaturePack.None;

            var resultSub = await _rallaRenComm.SendCmdAsync<byte, byte[]>(
                cancellationToken, dev,
                0x0000, (ushort)Cmd.NewReplyCode, 
                "Get_" + Cmd.NewReplyCode.ToString(),
                requestID);

            if (resultSub.CommResult == CommResults.OK)
            {
                if (resultSub.Result.Length >= 8)
                {
                    // The 8 bytes are ASCII hex text parsed as a 32-bit flag value, e.g.
                    // "0000001F" gives 0x1F. A non-hex character makes Convert.ToUInt32 throw
                    // FormatException, which is not caught here.
                    result = (PF1FeaturePack)Convert.ToUInt32( Encoding.ASCII.GetString(resultSub.Result[^8..]), 16);
                }
                else
                {
                    _logger.LogError($"{functionName}: Reply must have at least 8 bytes but has {resultSub.Result.Length} bytes");
                    resultSub.CommResult = CommResults.ErrorInvalidReply;
                }
            }

            return new CommandResult<PF1FeaturePack>(resultSub.CommResult, result);
        }

        /// <summary>
        /// PF1 sets use 0x0001 with Cmd.NewReplyCode; the matching get uses 0x0000.
        /// </summary>
        public async Task<CommResults> SetPF1FeaturePacks(
            // input values
            CancellationToken cancellationToken,
            Device dev,
            string featurePackKey)
        {
            // Encoding.ASCII turns any non-ASCII character into '?', so the key arrives unchanged
            // only if it is plain ASCII; a null key throws.
            var cmdBytes = Encoding.ASCII.GetBytes(featurePackKey);
            var result = await _rallaRenComm.SendCmdAsync<byte[]>(
                cancellationToken, dev,
                0x0001, (ushort)Cmd.NewReplyCode, 
                "Set_" + Cmd.NewReplyCode.ToString(),
                cmdBytes);

            return result;
        }

        /// <summary>
        /// Reply: echoed request ID in byte 0, then a four-byte value, high byte first.
        /// </summary>
        public async Task<CommandResult<CBFeaturePack>> GetCBFeaturePacks(
            // input values
            CancellationToken cancellationToken,
            Device dev)
        {
            var functionName = "GetCBFeaturePacks";

            var requestID = (byte)0x02;
            var result = CBFeaturePack.None;

            var resultSub = await _rallaRenComm.SendCmdAsync<byte, byte[]>(
                cancellationToken, dev,
                0x0008, (ushort)Cmd.Features, 
                "Get_" + Cmd.Features.ToString(),
                requestID);

            if (resultSub.CommResult == CommResults.OK)
            {
                if (resultSub.Result.Length >= 5)  //reqID + 4 bytes
                {
                    // A reply carrying a different request ID is rejected, not parsed.
                    if (resultSub.Result[0] == requestID)
                    {
                        // Changes the reply buffer in place. Clearing the top bit also keeps the
                        // shifted sum below a non-negative int, e.g. 0x81 becomes 0x01.
                        resultSub.Result[1] &= 0b_0111_1111;  // mask package count(1bit), left over 7bit for device id
                        // e.g. bytes 0x00, 0x00, 0x01, 0x02 give 0x102.
                        result = (CBFeaturePack)((resultSub.Result[1] << 24) + (resultSub.Result[2] << 16) + (resultSub.Result[3] << 8) + resultSub.Result[4]);
                    }
                    else
                    {
                        _logger.LogError($"{functionName}: Received request ID does not match required request ID ({resultSub.Result[0]} != {requestID}");
                        resultSub.CommResult = CommResults.ErrorInvalidReply;
                    }
                }
                else
                {
                    _logger.LogError($"{functionName}: Reply must have at least 5 bytes but has {resultSub.Result.Length} bytes");
                    resultSub.CommResult = CommResults.ErrorInvalidReply;
                }
            }

            return new CommandResult<CBFeaturePack>(resultSub.CommResult, result);
        }

        public async Task<CommResults> SetCBFeaturePacks(
            // input values
            CancellationToken cancellationToken,
            Device dev,
            string featurePackKey)
        {
            var cmdBytes = Encoding.ASCII.GetBytes(featurePackKey);
            var result = await _rallaRenComm.SendCmdAsync<byte[]>(
                cancellationToken, dev,
                0x0009, (ushort)Cmd.Features, 
                "Set_" + Cmd.Features.ToString(),
                cmdBytes);

            return result;
        }

        public async Task<CommandResult<string>> GetCBSupportYear(
            // input values
            CancellationToken cancellationToken,
            Device dev)
        {
            var functionName = "GetCBSupportYear";

            var requestID = (byte)0x02;
            // "-" is returned whenever the year cannot be read.
            var result = "-";

            // 0x02 is sent as the request ID and must come back in byte 0.
            var resultSub = await _rallaRenComm.SendCmdAsync<byte, byte[]>(
                cancellationToken, dev,
                0x0008, (ushort)Cmd.Supportyear, 
                "Get_" + Cmd.Supportyear.ToString(),
                (byte)0x02);

            if (resultSub.CommResult == CommResults.OK)
            {
                // The reply must be exactly 3 bytes: request ID plus a two-byte value, high byte
                // first.
                if (resultSub.Result.Length == 3)  //reqID + 2 bytes
                {
                    if (resultSub.Result[0] == requestID)
                    {
                        // e.g. 0x01, 0x02 gives "258".
                        var year = (resultSub.Result[2] + (resultSub.Result[1] << 8)).ToString();
                        return new CommandResult<string>(resultSub.CommResult, year);
                    }
                    else
                    {
                        _logger.LogError($"{functionName}: Received request ID does not match required request ID ({resultSub.Result[0]} != {requestID}");
                        resultSub.CommResult = CommResults.ErrorInvalidReply;
                    }
                }
                else
                {
                    _logger.LogError($"{functionName}: Reply must have at least 5 bytes but has {resultSub.Result.Length} bytes");
                    resultSub.CommResult = CommResults.ErrorInvalidReply;
                }
            }

            return new CommandResult<string>(resultSub.CommResult, result);
        }

        public async Task<CommResults> SetCBSupportYear(
            // input values
            CancellationToken cancellationToken,
            Device dev,
            string supportYear)
        {
            // The year goes out as ASCII text, not as a binary number.
            var cmdBytes = Encoding.ASCII.GetBytes(supportYear);

            var result = await _rallaRenComm.SendCmdAsync<byte[]>(
                cancellationToken, dev,
                0x0009, (ushort)Cmd.Supportyear, 
                "Set_" + Cmd.Supportyear.ToString(),
                cmdBytes);
            return result;
        }

        public async Task<CommResults> SetCBFactoryReset(
            // input values
            CancellationToken cancellationToken,
            Device dev)
        {
            // The single 0x00 byte is the whole payload of this request.
            var result = await _rallaRenComm.SendCmdAsync<byte>(
                cancellationToken, dev,
                0x0009, (ushort)Cmd.FactoryReset,
                "Set_" + Cmd.FactoryReset.ToString(),
                0x00);

            return result;
        }

        public async Task<CommResults> SetCBBoxname(
            // input values
            CancellationToken cancellationToken,
            Device dev,
            string boxName)
        {
            // Non-ASCII characters in the name arrive as '?'.
            var cmdBytes = Encoding.ASCII.GetBytes(boxName);
            var result = await _rallaRenComm.SendCmdAsync<byte[]>(
                cancellationToken, dev,
                0x0009, (ushort)Cmd.Boxname,
                "Set_" + Cmd.Boxname.ToString(),
                cmdBytes);

            return result;
        }

        public async Task<CommandResult<string>> GetCBBoxname(
            // input values
            CancellationToken cancellationToken,
            Device dev)
        {

            string result = "";
            var resultSub = await _rallaRenComm.SendCmdAsync<string>(
                cancellationToken, dev,
                0x0008, (ushort)Cmd.Boxname,
                "Get_" + Cmd.Boxname.ToString());

            if (resultSub.CommResult == CommResults.OK)
            {
                result = resultSub.Result;
                // An empty name counts as a failed verification, yet the empty string is still
                // returned alongside the error.
                if (string.IsNullOrEmpty(result))
                {
                    _logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, nameof(GetCBBoxname), result);
                    resultSub.CommResult = CommResults.ErrorReplyVerification;
                }
            }
            return new CommandResult<string>(resultSub.CommResult, result);
        }
        public async Task<CommandResult<string>> GetCBAccessToken(
            // input values
            CancellationToken cancellationToken,
            Device dev)
        {
            var result = "";

            var resultSub = await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken, dev, 0x0008, (ushort)Cmd.AccessToken, "Get_" + Cmd.AccessToken.ToString());

            if (resultSub.CommResult == CommResults.OK)
            {
                result = Encoding.ASCII.GetString(resultSub.Result);
            }

            return new CommandResult<string>(resultSub.CommResult, result);
        }

        public async Task<CommandResult<string>> GetCBModel(
            // input values
            CancellationToken cancellationToken,
            Device dev)
        {
            string result = "";

            var resultSub = await _rallaRenComm.SendCmdAsync<string>(
                cancellationToken, dev,
                0x0008, (ushort)Cmd.Model,
                "Get_" + Cmd.Model.ToString());

            if (resultSub.CommResult == CommResults.OK)
            {
                result = resultSub.Result;
                // Same rule as the box name: an empty model becomes ErrorReplyVerification.
                if (string.IsNullOrEmpty(result))
                {
                    resultSub.CommResult = CommResults.ErrorReplyVerification;
                }
            }
            return new CommandResult<string>(resultSub.CommResult, result);
        }

        /// <summary>
        /// With addToHistory the result is recorded whether the read succeeded or not.
        /// </summary>
        public async Task<CommandResult<CBScreensaverState>> GetCBScreensaverState(
            // input values
            CancellationToken cancellationToken,
            Device dev,
            bool addToHistory = true)
        {

            var functionName = "GetCBScreensaverState";

            CBScreensaverState result = CBScreensaverState.unknown;

            var resultSub = await _rallaRenComm.SendCmdAsync<byte>(
                cancellationToken, dev,
                0x0008, (ushort)Cmd.ScreensaverState,
                "Get_" + Cmd.ScreensaverState.ToString());

            if (resultSub.CommResult == CommResults.OK)
            {
                var stateFound = false;

                // Only values defined in CBScreensaverState are accepted; any other byte keeps
                // unknown and sets ErrorInvalidReply.
                foreach (var it in Enum.GetValues<CBScreensaverState>())
                {
                    if (it == (CBScreensaverState)resultSub.Result)
                    {
                        result = (CBScreensaverState)resultSub.Result;
                        stateFound = true;
                    }
                }

                if (!stateFound)
                {
                    resultSub.CommResult = CommResults.ErrorInvalidReply;
                    _logger.LogError($"{functionName}: Received data does not match any known state for 'CBScreensaverState' (0x{resultSub.Result:X})");
                }
            }

            var ret = new CommandResult<CBScreensaverState>(resultSub.CommResult, result);
            if (addToHistory)
                AddToHistory(dev, ret.GetType(), ret);
            return ret;
        }

        public async Task<CommandResult<bool>> GetCBFirmwareSignatureCheck(
            // input values
            CancellationToken cancellationToken,
            Device dev)
        {
            var resultSub = await _rallaRenComm.SendCmdAsync<uint>(
                cancellationToken, dev,
                0x0008, (ushort)Cmd.FirmwareSigCheck,
                "Get_" + Cmd.FirmwareSigCheck.ToString());

            if (resultSub.CommResult == CommResults.OK)
            {
                // Only exactly 1 means true. False is also returned on a failed exchange, so
                // callers must check CommResult to tell the two apart.
                return new CommandResult<bool>(resultSub.CommResult, resultSub.Result == 1);
            }
            else
            {
                return new CommandResult<bool>(resultSub.CommResult, false);
            }
        }

        public async Task<CommandResult<bool>> GetCBWebbrowserViewerSupport(
            // input values
            CancellationToken cancellationToken,
            Device dev)
        {
            var resultSub = await _rallaRenComm.SendCmdAsync<uint>(
                cancellationToken, dev,
                0x0008, (ushort)Cmd.BrowserSupport,
                "Get_" + Cmd.BrowserSupport.ToString());

            if (resultSub.CommResult == CommResults.OK)
            {
                return new CommandResult<bool>(resultSub.CommResult, resultSub.Result == 1);
            }
            else
            {
                return new CommandResult<bool>(resultSub.CommResult, false);
            }
        }

        public async Task<CommResults> SetCBScreensaverOff(
            // input values
            CancellationToken cancellationToken,
            Device dev,
            bool addToHistory = true)
        {

            var result = await _rallaRenComm.SendCmdAsync<byte>(
                cancellationToken, dev,
                0x0009, (ushort)Cmd.ScreensaverState,
                "Set_" + Cmd.ScreensaverState.ToString(),
                0x00);
            // The set reply carries no state, so history records Off as assumed, and only after a
            // successful set.
            if (result == CommResults.OK && addToHistory)
                AddToHistory(dev, typeof(CommandResult<CBScreensaverState>), new CommandResult<CBScreensaverState>(result, CBScreensaverState.Off));
            return result;
        }

        public async Task<CommandResult<CBSystemRestoreStatus>> GetRestoreCBSystemSettingsStatus(
            // input values
            CancellationToken cancellationToken,
            Device dev)
        {
            // ERROR stands in when the exchange fails or the byte is not a defined status.
            var resultStatus = CBSystemRestoreStatus.ERROR;
            var result = await _rallaRenComm.SendCmdAsync<byte>(
                cancellationToken, dev,
                0x0008, (ushort)Cmd.RestoreStatus,
                "Get_" + Cmd.RestoreStatus.ToString());

            if (result.CommResult == CommResults.OK)
            {
                var stateFound = false;

                // Only defined CBSystemRestoreStatus values are accepted.
                foreach (var it in Enum.GetValues<CBSystemRestoreStatus>())
                {
                    if (it == (CBSystemRestoreStatus)result.Result)
                    {
                        resultStatus = (CBSystemRestoreStatus)result.Result;
                        stateFound = true;
                    }
                }

                if (!stateFound)
                {
                    result.CommResult = CommResults.ErrorInvalidReply;
                    _logger.LogError($"GetCBGenerateLogfileStatus(): Received data '{result.Result}' does not match any known state for 'CBSystemRestoreStatus'");
                }
            }

            return new CommandResult<CBSystemRestoreStatus>(result.CommResult, resultStatus);
        }

        public async Task<CommResults> SetCBGenerateLogfile(
            // input values
            CancellationToken cancellationToken,
            Device dev,
            CBGenerateLogfileAction action)
        {
            // The action goes out as a one-byte array.
            var param = new byte[] { (byte)action };
            var result = await _rallaRenComm.SendCmdAsync<byte[]>(
                cancellationToken, dev,
                0x0009, (ushort)Cmd.GenerateLogfile,
                "Set_" + Cmd.GenerateLogfile.ToString(),
                param);

            return result;

        }

        public async Task<CommResults> SetVZ2GenerateLogfile(
            // input values
            CancellationToken cancellationToken,
            Device dev,
            CBGenerateLogfileAction action)
        {
            var param = new byte[] { (byte)action };
            var result = await _rallaRenComm.SendCmdAsync<byte[]>(
                cancellationToken, dev,
                0x0009, (ushort)Cmd.VZ2GenerateLogfile,
                "Set_" + Cmd.VZ2GenerateLogfile.ToString(),
                param);

            return result;

        }

        /// <summary>
        /// CB and VZ2 share one parser and differ only in the command sent.
        /// </summary>
        public async Task<CommandResult<CBGenerateLogfileStatus>> GetCBGenerateLogfileStatus(
            // input values
            CancellationToken cancellationToken,
            Device dev)
        {
            var result = await GetGenerateLogfileStatus(dev, Cmd.GenerateLogfile, cancellationToken);

            return result;
        }

        public async Task<CommandResult<CBGenerateLogfileStatus>> GetVZ2GenerateLogfileStatus(
            // input values
            CancellationToken cancellationToken,
            Device dev)
        {
            var result = await GetGenerateLogfileStatus(dev, Cmd.VZ2GenerateLogfile, cancellationToken);

            return result;
        }


        private async Task<CommandResult<CBGenerateLogfileStatus>> GetGenerateLogfileStatus(
            // input values
            Device dev,
            Cmd cmd,
            CancellationToken cancellationToken)
        {
            // ERROR is returned on a failed exchange or an undefined status byte.
            var resultStatus = CBGenerateLogfileStatus.ERROR;
            var result = await _rallaRenComm.SendCmdAsync<byte>(cancellationToken, dev,
                0x0008, (ushort)cmd,
                "Get_" + cmd.ToString());

            if (result.CommResult == CommResults.OK)
            {
                var stateFound = false;

                foreach (var it in Enum.GetValues<CBGenerateLogfileStatus>())
                {
                    if (it == (CBGenerateLogfileStatus)result.Result)
                    {
                        resultStatus = (CBGenerateLogfileStatus)result.Result;
                        stateFound = true;
                    }
                }

                if (!stateFound)
                {
                    result.CommResult = CommResults.ErrorInvalidReply;
                    _logger.LogError($"{nameof(GetGenerateLogfileStatus)}(): Received data '{result.Result}' does not match any known state for 'CBGenerateLogfileStatus'");
                }
            }

            return new CommandResult<CBGenerateLogfileStatus>(result.CommResult, resultStatus);
        }

        public async Task<CommResults> SetCBSystemReboot(
            // input values
            CancellationToken cancellationToken,
            Device dev,
            CBRebootAction action)
        {
            var result = await _rallaRenComm.SendCmdAsync<byte>(cancellationToken, dev,
                0x0009, (ushort)Cmd.Reboot,
                "Set_" + Cmd.Reboot.ToString(),
                (byte)action);

            return result;
        }

        public async Task<CommResults> SetCBPower(
            // input values
            CancellationToken cancellationToken,
            Device dev,
            CBPower power,
            bool addToHistory = true)
        {
            var result = await _rallaRenComm.SendCmdAsync<byte>(cancellationToken, dev,
                0x0009, (ushort)Cmd.Power,
                "Set_" + Cmd.Power.ToString(),
                (byte)power);

            // History records the requested power value, not one read back from the device, and
            // only after a successful set.
            if (result == CommResults.OK && addToHistory)
                AddToHistory(dev, typeof(CommandResult<CBPower>), new CommandResult<CBPower>(result, power));
            return result;
        }

        public async Task<CommandResult<CBPower>> GetCBPower(
           // input values
           CancellationToken cancellationToken,
           Device dev,
           bool addToHistory = true)
        {
            CBPower result = CBPower.unknown;

            var resultSub = await _rallaRenComm.SendCmdAsync<byte>(cancellationToken, dev,
                0x0008, (ushort)Cmd.Power,
                "Get_" + Cmd.Power.ToString());

            if (resultSub.CommResult == CommResults.OK)
            {
                var stateFound = false;
                // Undefined power bytes keep unknown and set ErrorInvalidReply; this one is logged
                // as a warning, not an error.
                foreach (var it in Enum.GetValues<CBPower>())
                {
                    if (it == (CBPower)resultSub.Result)
                    {
                        result = (CBPower)resultSub.Result;
                        stateFound = true;
                    }
                }

                if (!stateFound)
                {
                    resultSub.CommResult = CommResults.ErrorInvalidReply;
                    _logger.LogWarning($"{nameof(GetCBPower)}: Received data does not match any known state for 'Power' (0x{resultSub.Result:X})");
                }

            }

            var ret = new CommandResult<CBPower>(resultSub.CommResult, result);
            if (addToHistory)
                AddToHistory(dev, ret.GetType(), ret);
            return ret;

        }

        public async Task<CommandResult<CBPowerDownMode>> GetCBPowerDownMode(
            // input values
            CancellationToken cancellationToken,
            Device dev,
            bool addToHistory = true)
        {

            var result = CBPowerDownMode.unknown;

            var resultSub = await _rallaRenComm.SendCmdAsync<byte>(cancellationToken, dev,
                0x0008, (ushort)Cmd.PowerDown,
                "Get_" + Cmd.PowerDown.ToString());

            if (resultSub.CommResult == CommResults.OK)
            {
                var stateFound = false;
                foreach (var it in Enum.GetValues<CBPowerDownMode>())
                {
                    if (it == (CBPowerDownMode)resultSub.Result)
                    {
                        result = (CBPowerDownMode)resultSub.Result;
                        stateFound = true;
                    }
                }

                if (!stateFound)
                {
                    resultSub.CommResult = CommResults.ErrorInvalidReply;
                    _logger.LogWarning($"{nameof(GetCBPowerDownMode)}: Received data does not match any known state for 'PowerDown' (0x{resultSub.Result:X})");
                }

            }

            var ret = new CommandResult<CBPowerDownMode>(resultSub.CommResult, result);
            // Recorded even when the read failed.
            if (addToHistory)
                AddToHistory(dev, ret.GetType(), ret);
            return ret;
        }
    }
}
