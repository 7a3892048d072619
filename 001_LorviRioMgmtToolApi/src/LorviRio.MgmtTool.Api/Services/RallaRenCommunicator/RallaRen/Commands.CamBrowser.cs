/*
 * Builds device commands for the CB family and sends them through the shared communicator: a
 * resource download and a firmware upload by file name, a chunked zipped-file download, and the
 * access token, admin message, firmware update and HDMI auto-off queries. Payloads are packed by
 * hand as length-prefixed byte strings, and each command carries a history name made of "Get_" or
 * "Set_" and the command's enum name. Replies are checked against the expected enum values; an
 * undefined value turns the result into ErrorParsing and leaves the default state.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using LorviRio.MgmtTool.Api.Controllers.App;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared;
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;

public partial class Commands
{
    /// <summary>
    /// Download a file from the device CamBrowser
    /// </summary>
    public async Task<CommResults> Cmd_DownloadFromCambrowser(Stream stream, Device dev, string url, CancellationToken cancellationToken)
    {
        // Payload layout: one fixed leading byte, then the UTF-8 path length in a single byte,
        // then the path bytes.
        var cmd = Cmd.Download_CbResource_Fw_Start;
        var pathBytes = Encoding.UTF8.GetBytes(url);
        var assembly = new byte[2 + pathBytes.Length];
        assembly[0] = 0x06;
        assembly[1] = (byte)pathBytes.Length;
        Array.Copy(pathBytes, 0, assembly, 2, pathBytes.Length);
        var res = await _rallaRenComm.SendCmdAsync(cancellationToken, dev, (ushort)Ctrl.CONTROL_CMD_RESVIA_TCP, (ushort)cmd, string.Concat("Set_", Enum.GetName(typeof(Cmd), cmd)), assembly);
        return res;
    }

    public async Task<CommResults> Cmd_UploadFwByFilename(Device dev, string url, string fwVersion, CancellationToken cancellationToken)
    {
        var cmd = Cmd.UploadFwByFilename;
        var filenameBytes = Encoding.UTF8.GetBytes(url);
        var fwVersionBytes = Encoding.UTF8.GetBytes(fwVersion);

        // Payload layout: version length byte, version bytes, file name length byte, file name
        // bytes; e.g. version "1.6" and name "a.bin" give [3,'1','.','6',5,'a','.','b','i','n'].
        var assembly = new byte[1 + filenameBytes.Length + 1 + fwVersion.Length];
        assembly[0] = (byte)fwVersionBytes.Length;
        Array.Copy(fwVersionBytes, 0, assembly, 1, fwVersionBytes.Length);
        assembly[fwVersionBytes.Length + 1] = (byte)filenameBytes.Length;
        Array.Copy(filenameBytes, 0, assembly, fwVersionBytes.Length + 2, filenameBytes.Length);

        return await _rallaRenComm.SendCmdAsync(cancellationToken, dev, (ushort)Ctrl.CONTROL_CMD_RESVIA_TCP, (ushort)cmd, string.Concat("Set_", Enum.GetName(typeof(Cmd), cmd)), assembly);
    }


    /// <summary>
    /// Download zipped-logfiles from cambrowser
    /// </summary>
    public async Task<CommResults> Cmd_DownloadFilesZippedFromCambrowser(Stream stream, Device dev, Cmd cmdStart, Cmd cmdChunk, Cmd cmdStop, CancellationToken cancellationToken, string logName)
    {
        try
        {
            // The start command replies with the total byte count, which the loop below reads
            // until it is reached.
            var bufferInfo = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken, dev, (ushort)Ctrl.CONTROL_CMD_BASIC, (ushort)cmdStart, string.Concat("Get_", Enum.GetName(typeof(Cmd), cmdStart)));
            // The configured chunk size is sent big-endian as the parameter of every chunk
            // request.
            var chunkSizeBytes = BinaryHelper.Int2Be(_rallaRenOptionsMonitor.CurrentValue.DownloadChunkSize);
            long bytesRead = 0;

            _logger.LogDebug($"{logName}: Created buffer for {bufferInfo.Result} bytes");

            // read chunks
            for (var i = 4; bytesRead < bufferInfo.Result;)
            {
                var resultQc = await _rallaRenComm.SendCmdAsync<byte[], byte[]>(cancellationToken, dev, (ushort)Ctrl.CONTROL_CMD_BASIC, (ushort)cmdChunk, string.Concat("Get_", Enum.GetName(typeof(Cmd), cmdChunk)), chunkSizeBytes);

                if (resultQc.CommResult == CommResults.Ok)
                {
                    //read payload from result + write bytes to stream
                    var bytesToWrite = resultQc.Result.Length - i;

                    stream.Write(resultQc.Result, i, bytesToWrite);
                    bytesRead += bytesToWrite;
                }
                else
                {
                    // Returning from inside the try still runs the finally block, so the stop
                    // command is sent on failure too.
                    return resultQc.CommResult;
                }
            }

            return bufferInfo.CommResult;
        }
        finally
        {
            // stop download
            var resultStop = await _rallaRenComm.SendCmdAsync(cancellationToken, dev, (ushort)Ctrl.CONTROL_CMD_BASIC, (ushort)cmdStop, string.Concat("Get_", Enum.GetName(typeof(Cmd), cmdStop)));
            if (resultStop != CommResults.Ok)
            {
                _logger.LogError($"{logName}: Cannot stop download. Result{resultStop}");
            }
        }
    }

    public async Task<string> GetLegacyCBAccessToken_V1(Device dev, CancellationToken cancellationToken)
	{
		// Only CB devices have this token; VZ1, VZ2 and anything else get an empty string, as does
		// a failed query.
		if (dev.IsVZ1)
		{
            return string.Empty;
        }

        if (dev.IsVZ2)
        {
            return string.Empty;
        }

        if (dev.IsCB)
		{
			var result = await GetCBAccessToken(cancellationToken, dev);
			if (result?.CommResult == CommResults.Ok)
			{
				return result.Value;
			}
		}

		return string.Empty;
	}

	public async Task<CommandResult<string>> GetCBAccessToken(CancellationToken cancellationToken, Device dev)
	{
		var finalTokenStr = string.Empty;

		var result = await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken, dev, (ushort)Ctrl.CONTROL_CMD_BASIC, (ushort)Cmd.UUIDs, string.Concat("Get_", Enum.GetName(typeof(Cmd), Cmd.UUIDs)));

		if (result.CommResult == CommResults.Ok)
		{
			// Byte 0 of the reply is the access level; the token is built from the bytes after it.
			CBAccessLevel accessLevel = (CBAccessLevel)result.Result[0];
			string finalToken = string.Empty;

			// Zero bytes are dropped and the rest joined as two-digit uppercase hex; e.g. [level,
			// 0x0A, 0x00, 0xFF] gives "0AFF".
			var usefulBytes = result.Result[1..].ToList().Where(b => b > 0x00);
			finalTokenStr = string.Join(finalToken, usefulBytes.Select(b => b.ToString("X2")));
		}

		return new CommandResult<string>(result.CommResult, finalTokenStr);
	}

	public async Task<CommResults> Set_CBAccessToken(Device dev, CBAccessLevel accessLvl, uint adminPin, CancellationToken cancellationToken)
	{
		// BitConverter uses the machine's byte order, so the command is the level byte followed by
		// the four PIN bytes, five in total.
		var pin = BitConverter.GetBytes(adminPin);
		var command = new byte[1 + pin.Length];

		command[0] = (byte)accessLvl;
		Array.Copy(pin, 0, command, 1, pin.Length);

		var res = await _rallaRenComm.SendCmdAsync(cancellationToken, dev, (ushort)Ctrl.CONTROL_CMD_BASIC, (ushort)Cmd.SetCBAuth, $"{Enum.GetName(typeof(Cmd), Cmd.SetCBAuth)}_{accessLvl}", command);
		return res;
	}


	public async Task<CommandResult<CBAdminMessageState>> GetCBAdminMessageState(Device dev, bool addToHistory, CancellationToken cancellationToken)
	{
		var messageState = CBAdminMessageState.Idle;
		var result = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken, dev, (ushort)Ctrl.CONTROL_CMD_BASIC, (ushort)Cmd.GetCBAdminMessageState, string.Concat("Get_", Enum.GetName(typeof(Cmd), Cmd.GetCBAdminMessageState)));

		if (result.CommResult == CommResults.Ok)
		{
			// Only the low byte of the reply is checked against the enum.
			var val = (byte)result.Result;
			if (Enum.IsDefined(typeof(CBAdminMessageState), val))
			{
				messageState = (CBAdminMessageState)val;
			}
			else
			{
				_logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, nameof(GetCBAdminMessageState), val);
				result.CommResult = CommResults.ErrorParsing;
			}
		}

		var res = new CommandResult<CBAdminMessageState>(result.CommResult, messageState);

		if (addToHistory)
		{
			// The result is recorded in history only on request, whether the query succeeded or
			// not.
			AddToHistory(dev, typeof(CommandResult<CBAdminMessageState>), res);
		}

		return res;
	}


	public async Task<CommandResult<CBFWUpdateState, int>> GetCBFWUpdateState(Device dev, CancellationToken cancellationToken)
	{
		var state = CBFWUpdateState.Idle;
		int progress = 0;
		var result = await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken, dev, (ushort)Ctrl.CONTROL_CMD_BASIC, (ushort)Cmd.GetCBFWUpdateState, string.Concat("Get_", Enum.GetName(typeof(Cmd), Cmd.GetCBFWUpdateState)));

		if (result.CommResult == CommResults.Ok)
		{
			// Needs at least two bytes: byte 0 is the state, byte 1 the progress; a shorter reply
			// keeps Idle and 0 with ErrorInsufficentResponseDataCount.
			if (result.Result.Length >= 2)
			{
				var res = result.Result;
				if (Enum.IsDefined(typeof(CBFWUpdateState), res[0]))
				{
					state = (CBFWUpdateState)res[0];
					progress = res[1];
				}
				else
				{
					_logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, nameof(GetCBFWUpdateState), res[0]);
					result.CommResult = CommResults.ErrorParsing;
				}
			}
			else
			{
				result.CommResult = CommResults.ErrorInsufficentResponseDataCount;
			}
		}

		return new CommandResult<CBFWUpdateState, int>(result.CommResult, state, progress);
	}

	public async Task<CommandResult<CBHdmiAutoOff>> GetCBHdmiAutoOff(Device dev, CancellationToken cancellationToken)
	{
		var hdmiAutoOff = CBHdmiAutoOff.Disabled;
		// Unlike the other queries here, this one goes over the RESVIA_TCP control channel; an
		// undefined value keeps Disabled and reports ErrorParsing.
		var result = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken, dev, (ushort)Ctrl.CONTROL_CMD_RESVIA_TCP, (ushort)Cmd.Get_HdmiAutoOff, string.Concat("Get_", Enum.GetName(typeof(Cmd), Cmd.Get_HdmiAutoOff)));

		if (result.CommResult == CommResults.Ok)
		{
			var val = (byte)result.Result;
			if (Enum.IsDefined(typeof(CBHdmiAutoOff), val))
			{
				hdmiAutoOff = (CBHdmiAutoOff)val;
			}
			else
			{
				_logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, nameof(GetCBHdmiAutoOff), val);
				result.CommResult = CommResults.ErrorParsing;
			}
		}

		return new CommandResult<CBHdmiAutoOff>(result.CommResult, hdmiAutoOff);
	}
}
