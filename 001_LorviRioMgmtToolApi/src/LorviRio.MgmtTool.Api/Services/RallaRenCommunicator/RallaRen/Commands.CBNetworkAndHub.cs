/*
 * Part of the Commands class that reads state from and sends settings to a networked device
 * through _rallaRenComm. Each public method builds a small byte payload, calls SendCmdAsync with a
 * Cmd code and a numeric first argument that varies per command, and turns the raw reply into a
 * CommandResult or a CommResults. File transfers share DownloadByteArray, which runs a start,
 * chunk-loop and stop sequence and writes each chunk into a Stream supplied by the caller. Some
 * getters also record their result through AddToHistory. GetBuildNumber writes Model and
 * IsRaucSupported back onto the Device from the firmware reply.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.RallaRen;
using LorviRio.MgmtTool.Shared.RallaRen.Results;
using LorviRio.MgmtTool.Shared.Helpers;

namespace LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen
{
    public partial class Commands
    {
        /// <summary>
        /// Reads one nullable byte and casts it to CBLANStatus. If the call fails or no byte comes
        /// back, the comm code is kept and NoLink is reported as the value.
        /// </summary>
        public async Task<CommandResult<CBLANStatus>> GetCBLANStatus(CancellationToken cancellationToken, Device dev)
        {
            var result = await _rallaRenComm.SendCmdAsync<byte?>(cancellationToken, dev, 0x08, (ushort)Cmd.CBLANGetState, $"Get_{Enum.GetName(typeof(Cmd), Cmd.CBLANGetState)}");
            return result.CommResult == CommResults.NoError && result.Result.HasValue
                ? new CommandResult<CBLANStatus>(result.CommResult, (CBLANStatus)result.Result.Value)
                : new CommandResult<CBLANStatus>(result.CommResult, CBLANStatus.NoLink);
        }

        /// <summary>
        /// Same mapping as GetCBLANStatus, but it queries the second LAN state through
        /// CBLANGetState2.
        /// </summary>
        public async Task<CommandResult<CBLANStatus>> GetCBLAN2Status(CancellationToken cancellationToken, Device dev)
        {
            var result = await _rallaRenComm.SendCmdAsync<byte?>(cancellationToken, dev, 0x08, (ushort)Cmd.CBLANGetState2, $"Get_{Enum.GetName(typeof(Cmd), Cmd.CBLANGetState2)}");
            return result.CommResult == CommResults.NoError && result.Result.HasValue
                ? new CommandResult<CBLANStatus>(result.CommResult, (CBLANStatus)result.Result.Value)
                : new CommandResult<CBLANStatus>(result.CommResult, CBLANStatus.NoLink);
        }

        /// <summary>
        /// The reply is read as a string, and its first character is cast to CBWLANStatus.
        /// </summary>
        public async Task<CommandResult<CBWLANStatus>> GetCBWLANStatus(CancellationToken cancellationToken, Device dev)
        {
            var result = await _rallaRenComm.SendCmdAsync<string>(cancellationToken, dev, 0x08, (ushort)Cmd.CBWLANGetState, $"Get_{Enum.GetName(typeof(Cmd), Cmd.CBWLANGetState)}");
            return result.CommResult == CommResults.NoError && result.Result != null
                ? new CommandResult<CBWLANStatus>(result.CommResult, (CBWLANStatus)result.Result[0])
                : new CommandResult<CBWLANStatus>(CommResults.NoError, default);
        }

        /// <summary>
        /// The nullable byte reply is cast directly to CbWlanMode.
        /// </summary>
        public async Task<CommandResult<CbWlanMode>> GetCBWlanMode(CancellationToken cancellationToken, Device dev)
        {
            var result = await _rallaRenComm.SendCmdAsync<byte?>(cancellationToken, dev, 0x08, (ushort)Cmd.CBWlanMode, $"Get_{Enum.GetName(typeof(Cmd), Cmd.CBWlanMode)}");
            return result.CommResult == CommResults.NoError && result.Result != null
                ? new CommandResult<CbWlanMode>(result.CommResult, (CbWlanMode)result.Result)
                : new CommandResult<CbWlanMode>(CommResults.NoError, default);
        }

        /// <summary>
        /// Delegates to GetFwVersion with the CBGetVersion command.
        /// </summary>
        public async Task<CommandResult<FwVersionInfoContainer>> GetCBFirmwareVersion(CancellationToken cancellationToken, Device dev)
        {
            var result = await GetFwVersion(dev, Cmd.CBGetVersion, cancellationToken);
            return result;
        }

        /// <summary>
        /// Shared by both firmware-version getters. SendCmdAsync deserializes the reply as
        /// FwVersionInfoContainer, and CommResult and Result are passed through without checking
        /// either. Callers therefore have to test CommResult before they use Value.
        /// </summary>
        private async Task<CommandResult<FwVersionInfoContainer>> GetFwVersion(Device dev, Cmd cmd, CancellationToken cancellationToken)
        {
            var result = await _rallaRenComm.SendCmdAsync<FwVersionInfoContainer>(cancellationToken, dev, 0x08, (ushort)cmd, $"Get_{Enum.GetName(typeof(Cmd), cmd)}");
            return new CommandResult<FwVersionInfoContainer>(result.CommResult, result.Result);
        }

        /// <summary>
        /// RAUC variant of GetCBFirmwareVersion; only the command code differs.
        /// </summary>
        public async Task<CommandResult<FwVersionInfoContainer>> GetCBRaucFirmwareVersion(CancellationToken cancellationToken, Device dev)
        {
            var result = await GetFwVersion(dev, Cmd.CBRaucGetVersion, cancellationToken);
            return result;
        }

        /// <summary>
        /// The reply is read as a uint and narrowed to a byte, which keeps only the low 8 bits, so
        /// 0x0102 becomes 0x02. On failure the value is 0 and the comm code is kept.
        /// </summary>
        public async Task<CommandResult<byte>> GetWPCAdjustmentWLANRegion(CancellationToken cancellationToken, Device dev)
        {
            var result = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken, dev, 8, (ushort)Cmd.PFArchWLanRegion, $"Get_{Enum.GetName(typeof(Cmd), Cmd.PFArchWLanRegion)}");

            return result.CommResult == CommResults.NoError
                ? new CommandResult<byte>(result.CommResult, (byte)result.Result)
                : new CommandResult<byte>(result.CommResult, 0);
        }

        /// <summary>
        /// Sends one byte that selects the interface (desiredMac, 0 by default). Only a 6-byte
        /// reply is accepted; it is formatted as uppercase hex pairs joined by colons, so 00 1A 2B
        /// 3C 4D 5E becomes "00:1A:2B:3C:4D:5E". Any other length or a failed call gives an empty
        /// string.
        /// </summary>
        public async Task<CommandResult<string>> GetCBMACAddress(CancellationToken cancellationToken, Device dev, CBInterfaceType desiredMac = 0)
        {
            var result = await _rallaRenComm.SendCmdAsync<byte[], byte[]>(cancellationToken, dev, 9, (ushort)Cmd.CBMacAddress, $"Get_{Enum.GetName(typeof(Cmd), Cmd.CBMacAddress)}", [(byte)desiredMac]);
            return result.CommResult == CommResults.NoError && result.Result is { Length: 6 }
                ? new CommandResult<string>(result.CommResult, string.Join(':', result.Result.Select(b => b.ToString("X2"))))
                : new CommandResult<string>(result.CommResult, string.Empty);
        }

        public async Task<CommResults> SetCBRegionSelection(CancellationToken cancellationToken, Device dev, CBReqionSelection region, CBCountrySelection country)
        {
            // Two-byte payload, region first and then country, with each enum narrowed to a byte.
            byte[] payload = [(byte)region, (byte)country];
            var res = await _rallaRenComm.SendCmdAsync(cancellationToken, dev, 9, (ushort)Cmd.CBSetRegion, $"Set_{Enum.GetName(typeof(Cmd), Cmd.CBSetRegion)}", payload);
            return res;
        }

        /// <summary>
        /// Frames the message as 'S','T', type, action, a 4-byte big-endian length, and then the
        /// UTF-8 text. For example, "Hi" becomes 53 54 type action 00 00 00 02 48 69.
        /// </summary>
        public async Task<CommResults> SetAdminMessage(CancellationToken cancellationToken, Device dev, CBAdminMessageType type, CBAdminMessageAction action, string messageContent)
        {
            // The length is a UTF-8 byte count, not a character count, so "é" counts as 2. The
            // receiver gets the exact number of bytes that follow.
            int messageByteCount = System.Text.Encoding.UTF8.GetByteCount(messageContent);
            List<byte> payload = new()
            {
                (byte)'S',  // start flag
                (byte)'T',  // start flag
                (byte)type,
                (byte)action,
                (byte)(messageByteCount >> 24),
                (byte)(messageByteCount >> 16),
                (byte)(messageByteCount >> 8),
                (byte)messageByteCount,
            };
            payload.AddRange(System.Text.Encoding.UTF8.GetBytes(messageContent));

            var res = await _rallaRenComm.SendCmdAsync(cancellationToken, dev, 0x0B01, (ushort)Cmd.CBAdminMessage, $"Set_{Enum.GetName(typeof(Cmd), Cmd.CBAdminMessage)}", payload.ToArray());
            return res;
        }

        /// <summary>
        /// Same byte-to-enum mapping as the LAN getters, with None as the fallback value.
        /// </summary>
        public async Task<CommandResult<CBAdminMessageState>> GetCBAdminMessageState(CancellationToken cancellationToken, Device dev, bool addToHistory = true)
        {
            var result = await _rallaRenComm.SendCmdAsync<byte?>(cancellationToken, dev, 0x08, (ushort)Cmd.CBAdminMessageState, $"Get_{Enum.GetName(typeof(Cmd), Cmd.CBAdminMessageState)}");
            var ret = result.CommResult == CommResults.NoError && result.Result.HasValue
                ? new CommandResult<CBAdminMessageState>(result.CommResult, (CBAdminMessageState)result.Result.Value)
                : new CommandResult<CBAdminMessageState>(result.CommResult, CBAdminMessageState.None);
            // The fallback result is recorded as well, so failed reads also appear in the history.
            // Pass false to skip recording.
            if (addToHistory)
                AddToHistory(dev, ret.GetType(), ret);
            return ret;
        }

        /// <summary>
        /// Thin wrapper that hands the WebUI start, chunk and stop commands to DownloadByteArray;
        /// nameof supplies the label used in logs and progress events.
        /// </summary>
        public async Task<CommResults> GetCBWebUI(CancellationToken cancellationToken, Device dev, Stream stream)
        {
            var cmdStart = Cmd.CBWebUIDownloadStart;
            var cmdChunk = Cmd.CBWebUIDownloadChunk;
            var cmdStop = Cmd.CBWebUIDownloadStop;
            var logName = nameof(GetCBWebUI);

            var result = await DownloadByteArray(dev, cmdStart, cmdChunk, cmdStop, logName, cancellationToken, stream);

            return result;
        }

        /// <summary>
        /// Same download sequence as GetCBWebUI, using the CB log commands.
        /// </summary>
        public async Task<CommResults> GetCBLogfile(CancellationToken cancellationToken, Device dev, Stream stream)
        {
            var cmdStart = Cmd.CBLogDownloadStart;
            var cmdChunk = Cmd.CBLogDownloadChunk;
            var cmdStop = Cmd.CBLogDownloadStop;
            var logName = nameof(GetCBLogfile);

            var result = await DownloadByteArray(dev, cmdStart, cmdChunk, cmdStop, logName, cancellationToken, stream);

            return result;
        }

        /// <summary>
        /// Same download sequence, using the VZ log commands.
        /// </summary>
        public async Task<CommResults> GetVZ2Logfile(CancellationToken cancellationToken, Device dev, Stream stream)
        {
            var cmdStart = Cmd.VZLogDownloadStart;
            var cmdChunk = Cmd.VZLogDownloadChunk;
            var cmdStop = Cmd.VZLogDownloadStop;
            var logName = nameof(GetVZ2Logfile);
            var result = await DownloadByteArray(dev, cmdStart, cmdChunk, cmdStop, logName, cancellationToken, stream);

            return result;
        }

        /// <summary>
        /// The URL is sent as UTF-8 bytes. fwVersion is used only in the debug log written after a
        /// successful send.
        /// </summary>
        public async Task<CommResults> CBFirmwareDownload(Device dev, CancellationToken cancellationToken, string url, string fwVersion)
        {
            var result = await _rallaRenComm.SendCmdAsync(cancellationToken, dev, 0x0D, (ushort)Cmd.CBDownloadFirmware, $"Get_{Enum.GetName(typeof(Cmd), Cmd.CBDownloadFirmware)}", Encoding.UTF8.GetBytes(url));

            if (result == CommResults.NoError)
            {
                _logger.LogDebug("downloading firmware {fwVersion} from {url}", fwVersion, url);
            }

            return result;
        }

        /// <summary>
        /// RAUC counterpart of CBFirmwareDownload; it sends the URL the same way but writes no log.
        /// </summary>
        public async Task<CommResults> CBRaucFirmwareDownload(Device dev, CancellationToken cancellationToken, string url)
        {
            var result = await _rallaRenComm.SendCmdAsync(cancellationToken, dev, 0x0D, (ushort)Cmd.CBRaucDownloadFirmware, $"Get_{Enum.GetName(typeof(Cmd), Cmd.CBRaucDownloadFirmware)}", Encoding.UTF8.GetBytes(url));
            return result;
        }

        /// <summary>
        /// Starts the transfer, reads the total size from the start reply, and then requests chunks
        /// by offset and writes each one to stream in order. It sends the stop command and returns
        /// NoError only when the recorded chunk lengths add up to the size. Every failure path
        /// returns UnkwonError.
        /// </summary>
        private async Task<CommResults> DownloadByteArray(Device dev, Cmd cmdStart, Cmd cmdChunk, Cmd cmdStop, string logName, CancellationToken cancellationToken, Stream stream)
        {
            // Every caller's start request carries the single byte CBFileType.Log, including the
            // WebUI download.
            var result = await _rallaRenComm.SendCmdAsync<byte[], byte[]>(cancellationToken, dev, 0x08, (ushort)cmdStart, $"Get_{Enum.GetName(typeof(Cmd), cmdStart)}", [(byte)CBFileType.Log]);

            if (result.CommResult == CommResults.NoError)
            {
                // The total size is read as a big-endian uint from reply bytes 2 to 5, so 00 01 86
                // A0 gives 100000. Bytes 0 and 1 are not read.
                var size = (uint)(result.Result[2] << 24 | result.Result[3] << 16 | result.Result[4] << 8 | result.Result[5]);

                // Holds each accepted chunk length. Their sum is compared with size after the loop
                // to tell a complete transfer from an aborted one.
                List<uint> chunkSize = [];
                uint percentDone = 0;

                for (uint offset = 0; offset < size;)
                {

                    // The integer percentage is recomputed on every pass, and the log and
                    // CommEvent fire only when it changes. With size 100000 and offset 32768,
                    // 32.768 truncates to 32.
                    if (percentDone != (uint)((100.0 / size) * offset))
                    {
                        percentDone = (uint)((100.0 / size) * offset);
                        _logger.LogDebug("{logName} in progress {percentDone}%", logName, percentDone);
                        RallaRenEvents.CommEvent(dev, percentDone, $"{logName} in progress");
                    }

                    // Each request asks for at most 32768 bytes, with the remainder taken last.
                    // For example, 100000 is fetched as 32768, 32768, 32768 and 1696. The value
                    // always fits the ushort length field.
                    ushort cl = (ushort)(size - offset < 32768 ? size - offset : 32768);
                    // The chunk request is the 4-byte offset from BinaryHelper.Int2Be followed by
                    // the requested length as two big-endian bytes.
                    result = await _rallaRenComm.SendCmdAsync<byte[], byte[]>(cancellationToken, dev, 0x08, (ushort)cmdChunk, $"Get_{Enum.GetName(typeof(Cmd), cmdChunk)}", [.. BinaryHelper.Int2Be((int)offset), (byte)(cl >> 8), (byte)cl]);
                    if (result.CommResult == CommResults.NoError)
                    {
                        chunkSize.Add(cl);
                        // The whole reply is written to the stream. The requested length cl is
                        // what gets recorded, not the length of the reply.
                        await stream.WriteAsync(result.Result, cancellationToken);

                        offset += cl;
                    }
                    else
                    {
                        // A failed chunk sets offset to uint.MaxValue, which ends the loop. The
                        // recorded sum then falls short of size, so the stop command is skipped
                        // and the warning path runs.
                        offset = uint.MaxValue;
                    }
                }

                // When size is 0 the loop never runs, and the empty sum equals 0, so the stop
                // command is still sent and NoError is returned.
                if (chunkSize.Sum(v => v) == size)
                {
                    // The result of the stop command is not checked. Once every chunk has arrived,
                    // the download counts as successful.
                    await _rallaRenComm.SendCmdAsync(cancellationToken, dev, 0x08, (ushort)cmdStop, $"Get_{Enum.GetName(typeof(Cmd), cmdStop)}");
                    _logger.LogDebug("{chunkSize}", string.Join(';', chunkSize));
                    return CommResults.NoError;
                }
            }
            // Reached when the start command fails or a chunk fails. The specific CommResult is
            // only logged, and callers always receive UnkwonError.
            _logger.LogWarning("getting data from {devcie} failed {result} in {methode}", dev, result.CommResult, logName);
            return CommResults.UnkwonError;
        }

        /// <summary>
        /// Reads the presenting state as one byte, falls back to None, and records to history
        /// unless addToHistory is false.
        /// </summary>
        public async Task<CommandResult<CBPresentingState>> GetCBPresentingState(CancellationToken cancellationToken, Device dev, bool addToHistory = true)
        {
            var result = await _rallaRenComm.SendCmdAsync<byte?>(cancellationToken, dev, 0x08, (ushort)Cmd.CBPresentingState, $"Get_{Enum.GetName(typeof(Cmd), Cmd.CBPresentingState)}");
            var ret = result.CommResult == CommResults.NoError && result.Result.HasValue
                ? new CommandResult<CBPresentingState>(result.CommResult, (CBPresentingState)result.Result.Value)
                : new CommandResult<CBPresentingState>(result.CommResult, CBPresentingState.None);
            if (addToHistory)
                AddToHistory(dev, ret.GetType(), ret);
            return ret;
        }

        /// <summary>
        /// Same pattern for the USB mode.
        /// </summary>
        public async Task<CommandResult<CBUsbMode>> GetCBUsbMode(CancellationToken cancellationToken, Device dev, bool addToHistory = true)
        {
            var result = await _rallaRenComm.SendCmdAsync<byte?>(cancellationToken, dev, 0x08, (ushort)Cmd.CBUsbMode, $"Get_{Enum.GetName(typeof(Cmd), Cmd.CBUsbMode)}");
            var ret = result.CommResult == CommResults.NoError && result.Result.HasValue
                ? new CommandResult<CBUsbMode>(result.CommResult, (CBUsbMode)result.Result.Value)
                : new CommandResult<CBUsbMode>(result.CommResult, CBUsbMode.None);
            if (addToHistory)
                AddToHistory(dev, ret.GetType(), ret);
            return ret;
        }

        /// <summary>
        /// Sends the interface selector byte. Only an exactly 4-byte reply is turned into an IPv4
        /// IPAddress; anything else yields default, which is null.
        /// </summary>
        public async Task<CommandResult<System.Net.IPAddress>> GetCBIpAddress(CancellationToken cancellationToken, Device dev, CBInterfaceType interfaceType = 0)
        {
            var result = await _rallaRenComm.SendCmdAsync<byte[], byte[]>(cancellationToken, dev, 0x08, (ushort)Cmd.CBInterfaceType, $"Get_{Enum.GetName(typeof(Cmd), Cmd.CBInterfaceType)}", [(byte)interfaceType]);
            return result.CommResult == CommResults.NoError && result.Result?.Length == 4
                ? new CommandResult<System.Net.IPAddress>(result.CommResult, new System.Net.IPAddress(result.Result))
                : new CommandResult<System.Net.IPAddress>(result.CommResult, default);
        }

        /// <summary>
        /// The token bytes are sent unchanged. The bool mirrors whether the comm result was
        /// NoError.
        /// </summary>
        public async Task<CommandResult<bool>> SetRemoteLoginToken(CancellationToken cancellationToken, Device dev, byte[] token)
        {
            var result = await _rallaRenComm.SendCmdAsync(cancellationToken, dev, 9, (ushort)Cmd.RemoteLogin, $"Set_{Enum.GetName(typeof(Cmd), Cmd.RemoteLogin)}", token);

            return new CommandResult<bool>(result, result == CommResults.NoError);
        }

        /// <summary>
        /// The payload is the ToByteArray output of each command, concatenated in list order with
        /// no count or separator. An empty list sends an empty payload.
        /// </summary>
        public async Task<CommandResult<bool>> SetPushSubscription(CancellationToken cancellationToken, Device dev, List<RallaRenCommand> commands)
        {
            List<byte> payload = new();
            foreach (var command in commands)
            {
                payload.AddRange(command.ToByteArray());
            }

            var result = await _rallaRenComm.SendCmdAsync(cancellationToken, dev, 13, (ushort)Cmd.SetAdminMessagePushSubscription, $"Set_{Enum.GetName(typeof(Cmd), Cmd.SetAdminMessagePushSubscription)}", payload.ToArray());

            return new CommandResult<bool>(result, result == CommResults.NoError);
        }

        /// <summary>
        /// Falls back to Unsupported when the call fails or returns no byte. Nothing is recorded to
        /// history here.
        /// </summary>
        public async Task<CommandResult<CBHdmiAutoOff>> GetCBHdmiAutoOff(CancellationToken cancellationToken, Device dev, bool addToHistory = true)
        {
            var result = await _rallaRenComm.SendCmdAsync<byte?>(cancellationToken, dev, 0x08, (ushort)Cmd.CBHdmiAutoOff, $"Get_{Enum.GetName(typeof(Cmd), Cmd.CBHdmiAutoOff)}");
            return result.CommResult == CommResults.NoError && result.Result.HasValue
                ? new CommandResult<CBHdmiAutoOff>(result.CommResult, (CBHdmiAutoOff)result.Result.Value)
                : new CommandResult<CBHdmiAutoOff>(result.CommResult, CBHdmiAutoOff.Unsupported);

        }

        /// <summary>
        /// The payload is the hash immediately followed by the nonce, with no separator or length
        /// field between them.
        /// </summary>
        public async Task<CommandResult<bool>> SetReverseLoginResponse(CancellationToken cancellationToken, Device dev, byte[] hash, byte[] nonce)
        {
            var payload = new byte[hash.Length + nonce.Length];
            Array.Copy(hash, 0, payload, 0, hash.Length);
            Array.Copy(nonce, 0, payload, hash.Length, nonce.Length);
            var result = await _rallaRenComm.SendCmdAsync(cancellationToken, dev, 9, (ushort)Cmd.ReverseLoginResponse, $"Set_{Enum.GetName(typeof(Cmd), Cmd.ReverseLoginResponse)}", payload);

            return new CommandResult<bool>(result, result == CommResults.NoError);
        }

        /// <summary>
        /// The payload holds the command code as two big-endian bytes and then the error byte. When
        /// waitTime is given, two big-endian wait bytes follow, so 300 adds 01 2C.
        /// </summary>
        public async Task<CommandResult<bool>> SetErrorResponse(CancellationToken cancellationToken, Device dev, Cmd command, RallaRenErrors error, ushort? waitTime = null)
        {
            byte[] payload;
            if (waitTime == null)
            {
                payload = [
                    (byte)(((ushort)command) >> 8),
                    (byte)((ushort)command),
                    (byte)error
                ];
            }
            else
            {
                payload = [
                    (byte)(((ushort)command) >> 8),
                    (byte)((ushort)command),
                    (byte)error,
                    (byte)((ushort)waitTime >> 8),
                    (byte)waitTime
                ];
            }
            var result = await _rallaRenComm.SendCmdAsync(cancellationToken, dev, 9, (ushort)Cmd.ERRORS, $"Set_{Enum.GetName(typeof(Cmd), Cmd.ERRORS)}", payload);

            return new CommandResult<bool>(result, result == CommResults.NoError);
        }

        /// <summary>
        /// Picks a version query by device family, checking VZ1, then VZ2, then CB. A failed query,
        /// or a device with none of these flags, yields an empty string.
        /// </summary>
        public async Task<string> GetBuildNumber(CancellationToken cancellationToken, Device dev)
        {
            if (dev.IsVZ1)
            {
                var result = await GetVZBuildnumber(cancellationToken, dev);
                if (result.CommResult == CommResults.NoError)
                {
                    return result.Value;
                }
            }
            else if (dev.IsVZ2)
            {
                var result = await GetVZ2BuildNumber(cancellationToken, dev);
                if (result.CommResult == CommResults.NoError)
                {
                    // After a successful VZ2 query, IsRaucSupported is recomputed. For
                    // RAUC-capable units, Model is set from IsPF4.
                    dev.IsRaucSupported = FWHelper.IsRaucSupported(dev);
                    if (dev.IsRaucSupported)
                    {
                        dev.Model = dev.IsPF4 ? "lorvirio pf4" : "lorvirio pf5";
                    }
                    return result.Value;
                }
            }
            else if (dev.IsCB)
            {
                CommandResult<FwVersionInfoContainer>? result;
                // The choice between the RAUC and legacy command uses FWHelper on the device as it
                // stands before this call. The reply then overwrites dev.IsRaucSupported further
                // down this branch.
                if (FWHelper.IsRaucSupported(dev))
                {
                    result = await GetCBRaucFirmwareVersion(cancellationToken, dev);
                }
                else
                {
                    result = await GetCBFirmwareVersion(cancellationToken, dev);
                }
                if (result.CommResult == CommResults.NoError)
                {
                    // The model is lowercased. If any part of the reply chain is null, model
                    // becomes null and dev.Model is overwritten with null.
                    var model = result?.Value?.Cynap?.Model?.ToLowerInvariant();
                    if (dev.Model != model)
                    {
                        // Logs only when the model actually changes, together with which firmware
                        // type was queried.
                        _logger.LogDebug("/S={serial} model: {model} -> {newModel}, type: {fwType}", dev.DeviceId, dev.Model, model, FWHelper.IsRaucSupported(dev) ? "raucb" : "wgz");
                    }

                    dev.Model = model;
                    dev.IsRaucSupported = result?.Value?.Cynap?.Rauc_supported ?? false;
                    // Can return null when the reply carries no build number, even though
                    // CommResult is NoError.
                    return result?.Value?.Cynap?.Buildnumber;
                }
            }
            return string.Empty;
        }

        public async Task<string> GetAccessToken(CancellationToken cancellationToken, Device dev)
        {
            // The payload is the UTF-8 bytes of the literal "Get reverseLoginHash", and
            // "ReverseLoginHash" is passed as the label.
            var result = await _rallaRenComm.SendCmdAsync<byte[], byte[]>(cancellationToken, dev, 0x08, (ushort)Cmd.ReverseLoginHash, "ReverseLoginHash", "Get reverseLoginHash"u8.ToArray());

            if (result.CommResult == CommResults.NoError && result.Result != null)
            {
                // A reply made only of zero bytes is treated as having no token and yields an
                // empty string. Otherwise the bytes are joined as uppercase hex with no
                // separators, so 0A FF becomes "0AFF".
                if (result.Result.Any(b => b > 0))
                {
                    return string.Join("", result.Result.Select(b => b.ToString("X2")));
                }
            }

            return string.Empty;
        }
    }
}
