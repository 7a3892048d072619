using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.RallaRen;
using LorviRio.MgmtTool.Shared.RallaRen.Results;

namespace LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen
{
    public partial class Commands
    {
        /// <summary>
        /// get the current USB mode configuration of a collaboration board
        /// </summary>
        /// <param name="cancellationToken">Cancellation Token</param>
        /// <param name="dev">the device to get the information form</param>
        /// <param name="addToHistory">whether to add the command result to the history or not</param>
        /// <returns></returns>
        public async Task<CommandResult<CBUsbMode>> GetUsbModeAsync(CancellationToken cancellationToken, Device dev, bool addToHistory = true)
        {
            // This stays at the enum default unless a defined value is received.
            CBUsbMode usbMode = default;
            var cmd = Cmd.CbUsbMode;
            var res = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken, dev, Dest.CollaborationBoard, (ushort)cmd, $"Get_{cmd.ToString()}");
            if (res.CommResult == CommResults.OK)
            {
                // Only the low byte of the uint reply is kept, so a reply of 0x0102 becomes 0x02.
                // Enum.IsDefined needs the value's type to match the enum's underlying type, so
                // resp must stay a byte while CBUsbMode is byte-backed.
                byte resp = (byte)res.Result;
                if (Enum.IsDefined(typeof(CBUsbMode), resp))
                {
                    usbMode = (CBUsbMode)resp;
                }
                else
                {
                    _logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, "GetCBUsbMode", resp);
                    // The transport succeeded but the value is unknown. Callers then get a
                    // conversion error with usbMode left at its default.
                    res.CommResult = CommResults.ConvertToWPResultError;
                }
            }
            CommandResult<CBUsbMode> result = new((CommResults)res.CommResult, usbMode);
            // The history entry is written after the status may have been changed, so an unknown
            // value is recorded as an error.
            if (addToHistory) AddToHistory(dev, typeof(CommandResult<CBUsbMode>), result);
            return result;
        }


        /// <summary>
        /// sets the USB mode configuration of a collaboration board
        /// </summary>
        /// <param name="cancellationToken">Cancellation Token</param>
        /// <param name="dev">the device to set the information to</param>
        /// <param name="cBUsbMode">The new USB mode to set of a collaboration board</param>
        /// <returns></returns>
        public async Task<CommandResult<bool>> SetUsbModeAsync(CancellationToken cancellationToken, Device dev, CBUsbMode cBUsbMode)
        {
            Cmd cmd = Cmd.CbUsbMode;
            // Request and response are both one byte, which matches the byte cast of cBUsbMode.
            int respSize = 1;
            int reqSize = 1;
            ushort destination = (ushort)Dest.CollaborationBoard;

            // The current mode is read first and passed as currSetVal. That read uses the default
            // addToHistory and so also adds a Get entry to the history. If the read fails,
            // default(CBUsbMode) is passed as the current value.
            WPResult<bool> res = await _rallaRenComm.SetCmdAsync(cancellationToken, dev, destination, (ushort)cmd, $"Set_{cmd.ToString()}", (byte)cBUsbMode, currSetVal: (ushort)GetUsbModeAsync(cancellationToken, dev).Result.Result, respSize: respSize, reqSize: reqSize);
            // Only a result of exactly true counts as a successful set.
            CommandResult<bool> result = new(res.CommResult, res.Result == true);
            return result;
        }


        /// <summary>
        /// get the current presenting state configuration of a collaboration board
        /// </summary>
        /// <param name="cancellationToken">Cancellation Token</param>
        /// <param name="dev">the device to get the information form</param>
        /// <param name="addToHistory">whether to add the command result to the history or not</param>
        /// <returns></returns>
        public async Task<CommandResult<CBPresentingState>> GetPresentingStateAsync(CancellationToken cancellationToken, Device dev, bool addToHistory = true)
        {
            // This stays at the enum default unless a defined value is received.
            CBPresentingState presentingState = default;
            var cmd = Cmd.CbPresentingState;
            var res = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken, dev, Dest.CollaborationBoard, (ushort)cmd, $"Get_{cmd.ToString()}");
            if (res.CommResult == CommResults.OK)
            {
                // The reply is cut to its low byte before validation, and the byte type must match
                // CBPresentingState's underlying type for Enum.IsDefined.
                byte resp = (byte)res.Result;
                if (Enum.IsDefined(typeof(CBPresentingState), resp))
                {
                    presentingState = (CBPresentingState)resp;
                }
                else
                {
                    _logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, "GetCBPresentingState", resp);
                    // An undefined value turns a successful exchange into a conversion error.
                    res.CommResult = CommResults.ConvertToWPResultError;
                }
            }

            CommandResult<CBPresentingState> result = new((CommResults)res.CommResult, presentingState);
            if (addToHistory) AddToHistory(dev, typeof(CommandResult<CBPresentingState>), result);
            return result;
        }


        /// <summary>
        /// sets the presenting state configuration of a collaboration board
        /// </summary>
        /// <param name="cancellationToken">Cancellation Token</param>
        /// <param name="dev">the device to set the information to</param>
        /// <param name="presentingState">The new state to set of a collaboration board</param>
        /// <returns></returns>
        public async Task<CommandResult<bool>> SetPresentingStateAsync(CancellationToken cancellationToken, Device dev, CBPresentingState presentingState)
        {
            Cmd cmd = Cmd.CbPresentingState;
            int respSize = 1;
            ushort destination = (ushort)Dest.CollaborationBoard;
            // The presenting state is read before the set and passed as currSetVal. On a failed
            // read its default value is used, and the read is also added to the history.
            var revRes = await GetPresentingStateAsync(cancellationToken, dev);

            WPResult<bool> res = await _rallaRenComm.SetCmdAsync(cancellationToken, dev, destination, (ushort)cmd, $"Set_{cmd.ToString()}", (byte)presentingState, currSetVal: (ushort)revRes.Result, respSize: respSize);
            CommandResult<bool> result = new(res.CommResult, res.Result == true);
            return result;
        }

        /// <summary>
        /// get the current Screensaver state configuration of a collaboration board
        /// </summary>
        /// <param name="cancellationToken">Cancellation Token</param>
        /// <param name="dev">the device to get the information form</param>
        /// <param name="addToHistory">whether to add the command result to the history or not</param>
        /// <returns></returns>
        public async Task<CommandResult<CBScreensaverState>> GetScreensaverStateAsync(CancellationToken cancellationToken, Device dev, bool addToHistory = true)
        {
            CBScreensaverState screensaverState = default;
            var cmd = Cmd.CbScreensaverState;
            var res = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken, dev, Dest.CollaborationBoard, (ushort)cmd, $"Get_{cmd.ToString()}");
            if (res.CommResult == CommResults.OK)
            {
                // The reply is cut to its low byte, and the byte type must match
                // CBScreensaverState's underlying type for Enum.IsDefined.
                byte resp = (byte)res.Result;
                if (Enum.IsDefined(typeof(CBScreensaverState), resp))
                {
                    screensaverState = (CBScreensaverState)resp;
                }
                else
                {
                    _logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, "GetCBScreensaverState", resp);
                    // An undefined value turns a successful exchange into a conversion error.
                    res.CommResult = CommResults.ConvertToWPResultError;
                }
            }

            CommandResult<CBScreensaverState> result = new((CommResults)res.CommResult, screensaverState);
            if (addToHistory) AddToHistory(dev, typeof(CommandResult<CBScreensaverState>), result);
            return result;
        }

        /// <summary>
        /// sets the Screensaver state configuration of a collaboration board
        /// </summary>
        /// <param name="cancellationToken">Cancellation Token</param>
        /// <param name="dev">the device to set the information to</param>
        /// <param name="screensaverState">The new state to set of a collaboration board</param>
        /// <returns></returns>
        public async Task<CommandResult<bool>> SetScreensaverStateAsync(CancellationToken cancellationToken, Device dev, CBScreensaverState screensaverState)
        {
            Cmd cmd = Cmd.CbScreensaverState;
            int respSize = 1;
            ushort destination = (ushort)Dest.CollaborationBoard;

            // Unlike the USB mode and presenting state setters, no current value is read or passed
            // here.
            WPResult<bool> res = await _rallaRenComm.SetCmdAsync(cancellationToken, dev, destination, (ushort)cmd, $"Set_{cmd.ToString()}", (byte)screensaverState, respSize: respSize);
            CommandResult<bool> result = new(res.CommResult, res.Result == true);
            return result;
        }



        /// <summary>
        /// get the current WLAN state of a collaboration board
        /// </summary>
        /// <param name="cancellationToken">Cancellation Token</param>
        /// <param name="dev">the device to get the information form</param>
        /// <returns></returns>
        public async Task<CommandResult<CBWLANStatus>> GetWlanStatusAsync(CancellationToken cancellationToken, Device dev)
        {
            CBWLANStatus wlanStatus = default;
            var cmd = Cmd.CbWlanStatus;
            var res = await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken, dev, Dest.CollaborationBoard, (ushort)cmd, $"Get_{cmd.ToString()}");
            if (res.CommResult == CommResults.OK)
            {
                // Only the first byte of the reply is used and any further bytes are ignored.
                byte resp = res.Result[0];
                if (Enum.IsDefined(typeof(CBWLANStatus), resp))
                {
                    wlanStatus = (CBWLANStatus)resp;
                }
                else
                {
                    _logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, "GetCBWLANStatus", resp);
                    res.CommResult = CommResults.ConvertToWPResultError;
                }
            }

            // The WLAN status is never added to the history, unlike the USB, presenting and
            // screensaver getters.
            CommandResult<CBWLANStatus> result = new((CommResults)res.CommResult, wlanStatus);
            return result;
        }

        /// <summary>
        /// get the current WIFI AP mode state of a collaboration board
        /// </summary>
        /// <param name="cancellationToken">Cancellation Token</param>
        /// <param name="dev">the device to get the information form</param>
        /// <returns></returns>
        public async Task<CommandResult<CbWlanMode>> GetWIFiAPModeAsync(CancellationToken cancellationToken, Device dev)
        {
            CbWlanMode wlanMode = default;
            var cmd = Cmd.CBWIFIAPMode;
            var res = await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken, dev, Dest.CollaborationBoard, (ushort)cmd, $"Get_{cmd}");
            if (res.CommResult == CommResults.OK)
            {
                byte resp = res.Result[0];
                if (Enum.IsDefined(typeof(CbWlanMode), resp))
                {
                    wlanMode = (CbWlanMode)resp;
                }
                else
                {
                    _logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, "GetCBWlanMode", resp);
                    res.CommResult = CommResults.ConvertToWPResultError;
                }
            }

            // The AP mode result is never added to the history.
            CommandResult<CbWlanMode> result = new((CommResults)res.CommResult, wlanMode);
            return result;
        }


        /// <summary>
        /// get the current FW VersionInformation of a collaboration board
        /// </summary>
        /// <param name="cancellationToken">Cancellation Token</param>
        /// <param name="dev">the device to get the information form</param>
        /// <param name="cmd">CbAndroidUxVersion or  CbAndroidVersion</param>
        /// <returns></returns>
        public async Task<CommandResult<FwVersionInfoContainer>> GetFwVersionInfoAsync(CancellationToken cancellationToken, Device dev, Cmd cmd)
        {
            // resp stays empty unless the command succeeds.
            string resp = "";
            // cmd is expected to be CbAndroidUxVersion or CbAndroidVersion, and the reply is a
            // JSON text.
            var res = await _rallaRenComm.SendCmdAsync<string>(cancellationToken, dev, Dest.CollaborationBoard, (ushort)cmd, $"Get_{cmd}");
            if (res.CommResult == CommResults.OK)
            {
                resp = res.Result;
                if (string.IsNullOrEmpty(resp))
                {
                    // An empty reply is reported as a conversion error even though the transport
                    // succeeded.
                    res.CommResult = CommResults.ConvertToWPResultError;
                }
            }

            // Deserialization runs whatever the result of the command, so containerInfo has to be
            // read together with CommResult.
            FwVersionInfoContainer containerInfo = JsonConvert.DeserializeObject<FwVersionInfoContainer>(resp);

            CommandResult<FwVersionInfoContainer> result = new((CommResults)res.CommResult, containerInfo);
            return result;
        }


        /// <summary>
        ///  generates the Logfile in the CollaborationBoard
        /// </summary>
        /// <param name="cancellationToken">Cancellation Token</param>
        /// <param name="dev">the device to set the information to</param>
        /// <param name="cmd">One of these commands: CollaborationBoardClearKernelLogCommand, CollaborationBoardCopyKernelLogToUsb, CollaborationBoardGenerateLogFile , CollaborationBoardCopyLogToUsb, CollaborationBoardClearLogCommand</param>
        /// <returns></returns>
        public async Task<CommandResult<CBGenerateLogfileStatus>> GenerateLogFileAsync(CancellationToken cancellationToken, Device dev, Cmd cmd)
        {
            var res = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken, dev, Dest.CollaborationBoard, (ushort)cmd, $"Get_{cmd}");
            if (res.CommResult == CommResults.OK)
            {
                // There is no Enum.IsDefined check here, unlike the getters above. Any low byte is
                // cast as is, so an unknown value passes through as an undefined enum value with
                // CommResult still OK.
                return new((CommResults)res.CommResult, (CBGenerateLogfileStatus)(byte)res.Result);
            }
            else
            {
                // On a communication failure the status is the enum default and CommResult carries
                // the failure.
                return new((CommResults)res.CommResult, default(CBGenerateLogfileStatus));
            }
        }

        /// <summary>
        /// set the restore attribute in the restore flash, so that be a new FW image, the new version get installed
        /// </summary>
        /// <param name="cancellationToken">Cancellation Token</param>
        /// <param name="dev">the device to get the information form</param>
        /// <returns></returns>
        public async Task<CommandResult<CBSystemRestoreStatus>> SetSystemRestoreAsync(CancellationToken cancellationToken, Device dev)
        {
            WPResult<uint> res = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken, dev, Dest.CollaborationBoard, (ushort)Cmd.CbSystemRestore, $"Set_{Cmd.CbSystemRestore.ToString()}");


            // The status depends only on the raw value, with 0 meaning OK and anything else
            // Failed. It is not tied to CommResult, so callers have to check both.
            return new CommandResult<CBSystemRestoreStatus>((CommResults)res.CommResult, res.Result is 0 ? CBSystemRestoreStatus.OK : CBSystemRestoreStatus.Failed);
        }
    }
}
