using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;

/// <summary>
/// Serverside RallaRen commands
/// </summary>
public partial class Commands
{
	/// <summary>
	/// Gets the firmware update progress.
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <param name="dev">The dev.</param>
	/// <returns></returns>
	public async Task<CommandResult<int>> GetVZ2FWUpdateProgress(CancellationToken cancellationToken, Device dev)
	{
		// Stays 0 whenever the request fails, so callers must check CommResult to tell failure
		// from no progress.
		var progress = 0;

		WPResult<uint> result = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken: cancellationToken, dev: dev,
			header: 8, cmd: (ushort)Cmd.GetVZ2FWUpdateProgress, "Get_" + Enum.GetName(typeof(Cmd), Cmd.GetVZ2FWUpdateProgress));

		if (result.CommResult == CommResults.Successful)
		{
			// The uint reply is cast unchecked. Values above int.MaxValue would come out negative.
			progress = (int)result.Result;
		}

		return new CommandResult<int>(result.CommResult, progress);
	}


	/// <summary>
	/// Starts the fw update.
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <param name="dev">The dev.</param>
	/// <param name="filesize">The filesize.</param>
	/// <returns></returns>
	public async Task<CommResults> SetVZ2FWUpdateStart(CancellationToken cancellationToken, Device dev, UInt32 filesize)
	{
		return await _rallaRenComm.SendCmdAsync<uint>(cancellationToken: cancellationToken, dev: dev, header: 9,
			cmd: (ushort)Cmd.SetVZ2FWUpdateStart, "Set_" + Enum.GetName(typeof(Cmd), Cmd.SetVZ2FWUpdateStart), filesize);
	}


	/// <summary>
	/// Set the fw update data.
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <param name="dev">The dev.</param>
	/// <param name="data">The data.</param>
	/// <param name="timeout">The timeout.</param>
	/// <returns></returns>
	public async Task<CommResults> SetVZ2FWUpdateData(CancellationToken cancellationToken, Device dev, byte[] data, int? timeout = null)
	{
		// Firmware data chunks use header 13, as SetCBFWUpdateData does, while start and stop use
		// 9.
		return await _rallaRenComm.SendCmdAsync(cancellationToken: cancellationToken, dev: dev, header: 13,
			cmd: (ushort)Cmd.SetVZ2FWUpdateData, "Set_" + Enum.GetName(typeof(Cmd), Cmd.SetVZ2FWUpdateData), payload: data, timeout);
	}


	public async Task<CommResults> SetVZ2FWUpdateStop(CancellationToken cancellationToken, Device dev)
	{
		return await _rallaRenComm.SendCmdAsync(cancellationToken: cancellationToken, dev: dev, header: 9,
			cmd: (ushort)Cmd.SetVZ2FWUpdateStop, "Set_" + Enum.GetName(typeof(Cmd), Cmd.SetCBFWSendFileEnd));
	}


	/// <summary>
	/// Gets the ip address.
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <param name="dev">The dev.</param>
	/// <returns></returns>
	public async Task<CommandResult<IPAddress>> GetVZ2IpAddress(CancellationToken cancellationToken, Device dev, VZ2InterfaceType desiredMac = VZ2InterfaceType.LAN)
	{
		var addr = IPAddress.None;
		
		var payload = new byte[1];
		// The single payload byte selects which interface's address the device reports.
		payload[0] = (byte)desiredMac;
		
		WPResult<byte[]> result = await _rallaRenComm.SendCmdAsync<byte[], byte[]>(cancellationToken: cancellationToken, dev: dev, header: (ushort)DeviceAddress.VZ2IP,
			cmd: (ushort)Cmd.GetVZ2IpInfo, "Get_" + Enum.GetName(typeof(Cmd), Cmd.GetVZ2IpInfo), payload);

		if(result.CommResult == CommResults.Successful)
		{
			// IPAddress accepts only 4 bytes (IPv4) or 16 bytes (IPv6). Any other reply length
			// throws instead of returning None.
			addr = new(result.Result);
		}

		return new CommandResult<IPAddress>(result.CommResult, addr);
	}

	public async Task<CommandResult<IPAddress>> GetVZ2StatusIpAddress(CancellationToken cancellationToken, Device dev, VZ2InterfaceType desiredMac = VZ2InterfaceType.LAN)
	{
		WPResult<byte[]> result = await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken: cancellationToken, dev: dev, header: 8,
			cmd: (ushort)Cmd.GetVZ2DhcpIpaddress, "Get_" + Enum.GetName(typeof(Cmd), Cmd.GetVZ2DhcpIpaddress));

		if (result.CommResult == CommResults.Successful)
		{
			return new CommandResult<IPAddress>(result.CommResult, new(result.Result));
		}

		return new CommandResult<IPAddress>(result.CommResult, IPAddress.None);
	}
	
	/// <summary>
	/// Gets the name of the display.
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <param name="dev">The dev.</param>
	/// <returns></returns>
	public async Task<CommandResult<string>> GetVZ2DisplayName(CancellationToken cancellationToken, Device dev)
	{
		WPResult<string> result = await _rallaRenComm.SendCmdAsync<string>(cancellationToken: cancellationToken, dev: dev, header: 8,
			cmd: (ushort)Cmd.GetVZ2DisplayName, "Get_" + Enum.GetName(typeof(Cmd), Cmd.GetVZ2DisplayName));

		if (result.CommResult == CommResults.Successful)
		{
			return new CommandResult<string>(result.CommResult, result.Result);
		}

		// An empty string also stands for a failed request. Only the CommResult tells it apart
		// from an empty name.
		return new CommandResult<string>(result.CommResult, string.Empty);
	}


	public async Task<CommandResult<string>> GetVZ2Description(CancellationToken cancellationToken, Device dev)
	{
		WPResult<string> result = await _rallaRenComm.SendCmdAsync<string>(cancellationToken: cancellationToken, dev: dev, header: 8,
			cmd: (ushort)Cmd.GetVZ2Description, "Get_" + Enum.GetName(typeof(Cmd), Cmd.GetVZ2Description));

		if (result.CommResult == CommResults.Successful)
		{
			return new CommandResult<string>(result.CommResult, result.Result);
		}

		return new CommandResult<string>(result.CommResult, string.Empty);
	}


	/// <summary>
	/// Gets the FW version.
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <param name="dev">The dev.</param>
	/// <returns></returns>
	public async Task<CommandResult<string>> GetVZ2FWVersion(CancellationToken cancellationToken, Device dev)
	{
		WPResult<string> result = await _rallaRenComm.SendCmdAsync<string>(cancellationToken: cancellationToken, dev: dev, header: 8,
			cmd: (ushort)Cmd.GetVZ2FWVersion, "Get_" + Enum.GetName(typeof(Cmd), Cmd.GetVZ2FWVersion));

		if (result.CommResult == CommResults.Successful)
		{
			return new CommandResult<string>(result.CommResult, result.Result);
		}

		return new CommandResult<string>(result.CommResult, string.Empty);
	}

	/// <summary>
	/// Gets the build number.
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <param name="dev">The dev.</param>
	/// <returns></returns>
	public async Task<CommandResult<string>> GetVZ2BuildNumber(CancellationToken cancellationToken, Device dev)
	{
		WPResult<string> result = await _rallaRenComm.SendCmdAsync<string>(cancellationToken: cancellationToken, dev: dev, header: 8,
			cmd: (ushort)Cmd.GetVZ2BuildNumber, "Get_" + Enum.GetName(typeof(Cmd), Cmd.GetVZ2BuildNumber));

		if (result.CommResult == CommResults.Successful)
		{
			return new CommandResult<string>(result.CommResult, result.Result);
		}

		return new CommandResult<string>(result.CommResult, string.Empty);
	}

	/// <summary>
	/// Gets the serial number.
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <param name="dev">The dev.</param>
	/// <returns></returns>
	public async Task<CommandResult<uint>> GetVZ2SerialNumber(CancellationToken cancellationToken, Device dev)
	{
		var serialnumber = 0u;
		WPResult<byte[]> result = await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken: cancellationToken, dev: dev, header: 8,
			cmd: (ushort)Cmd.GetVZ2SerialNumber, "Get_" + Enum.GetName(typeof(Cmd), Cmd.GetVZ2SerialNumber));

		if (result.CommResult == CommResults.Successful)
		{
			// Reverses the reply in place before reading it, so the device's most significant byte
			// comes first. BitConverter reads in host order, so on a little-endian host 00 00 01
			// 02 gives 258. Fewer than four bytes makes ToUInt32 throw.
			Array.Reverse(result.Result);
			serialnumber = BitConverter.ToUInt32(result.Result);
		}

		return new CommandResult<uint>(result.CommResult, serialnumber);
	}

	/// <summary>
	/// Commands the set VZ2 factory reset.
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <param name="dev">The dev.</param>
	public async Task<CommResults> SetVZ2FactoryReset(CancellationToken cancellationToken, Device dev)
	{
		return await _rallaRenComm.SendCmdAsync(cancellationToken: cancellationToken, dev: dev, header: 9,
			cmd: (ushort)Cmd.SetVZ2FactoryReset, "Set_" + Enum.GetName(typeof(Cmd), Cmd.SetVZ2FactoryReset));
	}

	/// <summary>
	/// Commands the set VZ2 description.
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <param name="dev">The dev.</param>
	/// <param name="description">The description.</param>
	public async Task<CommResults> SetVZ2Description(CancellationToken cancellationToken, Device dev, string description)
	{
		// ASCII encoding turns every non-ASCII character into '?', so the stored description can
		// differ from the input.
		var desc = Encoding.ASCII.GetBytes(description);
		
		return await _rallaRenComm.SendCmdAsync(cancellationToken: cancellationToken, dev: dev, header: 9,
			cmd: (ushort)Cmd.SetVZ2Description, "Set_" + Enum.GetName(typeof(Cmd), Cmd.SetVZ2Description), desc);
	}

	/// <summary>
	/// Gets the VZ system settings
	/// </summary>
	public async Task<CommandResult<byte[]>> GetVZSystemSettingsBackup(CancellationToken cancellationToken, Device dev)
	{
		const Cmd wpCmd = Cmd.SVCLegacyPresentationApplication;
		// This request carries an empty payload. The whole settings blob comes back in the reply.
		var param = new byte[0];
		
		WPResult<byte[]> result = await _rallaRenComm.SendCmdAsync<byte[], byte[]>(cancellationToken: cancellationToken, dev: dev, header: 0, cmd: (ushort)wpCmd,
			"Get_" + Enum.GetName(wpCmd.GetType(), wpCmd), param);

		// The reply is passed through even when the request failed, so Result is only meaningful
		// on success.
		return new CommandResult<byte[]>(result.CommResult, result.Result);
	}

	/// <summary>
	/// Restore the VZ system settings
	/// </summary>
	public async Task<CommResults> RestoreVZSystemSettings(CancellationToken cancellationToken, Device dev, byte[] param)
	{
		const Cmd wpCmd = Cmd.SVCLegacyPresentationApplication;
		ushort header = 0x05;
		
		// The backup blob from GetVZSystemSettingsBackup is sent back under the same command, with
		// header 5 instead of 0.
		return await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken: cancellationToken, dev: dev, header: header, cmd: (ushort)wpCmd,
			"Set_" + Enum.GetName(wpCmd.GetType(), wpCmd), param);
	}

	/// <summary>
	/// The login commmand
	/// </summary>
	/// <param name="cancellationToken">The cancellation token</param>
	/// <param name="dev">The device</param>
	/// <param name="password">The password</param>
	/// <param name="accessLevel">The access level</param>
	/// <param name="PIN">The PIN</param>
	public async Task<CommandResult<RallaRenCommand>> CBLogin(CancellationToken cancellationToken, Device dev, string password, CBAccessLevel accessLevel, string PIN)
	{
		var passwordBytes = Encoding.UTF8.GetBytes(password);
		var loginData = new byte[2 + passwordBytes.Length];
		
		loginData[0] = (byte)accessLevel;
		// Holds the UTF-8 byte count, not the character count, in a single byte. Longer passwords
		// wrap modulo 256.
		loginData[1] = (byte)passwordBytes.Length;
		passwordBytes.CopyTo(loginData, 2);

		if(!string.IsNullOrEmpty(PIN))
		{
			var pinBytes = Encoding.UTF8.GetBytes(PIN);
			
			var loginWithPin = loginData;
			// The login layout is [access level][password length][password][PIN length][PIN].
			// Password "abc" with PIN "1234" gives 2 + 3 + 1 + 4 = 10 bytes.
			loginData = new byte[2 + passwordBytes.Length + 1 + pinBytes.Length];
			// The new buffer is always longer, so Math.Min picks the old length and the whole
			// password part is copied unchanged before the PIN is appended.
			Array.Copy(loginWithPin, loginData, Math.Min(loginData.Length, loginWithPin.Length));
			loginData[2 + passwordBytes.Length] = (byte)pinBytes.Length;
			pinBytes.CopyTo(loginData, 2 + passwordBytes.Length + 1);
		}

		// Built from the same header, command and bytes that are sent below, so the caller gets
		// back the exact login frame.
		var loginCmd = _rallaRenCmdFactory.Create(9, (ushort)Cmd.CBLogin, loginData, null);

		var result = await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken: cancellationToken, dev: dev, header: 9, cmd: (ushort)Cmd.CBLogin, "Set_" + Enum.GetName(typeof(Cmd), Cmd.CBLogin),
			loginData);
			
		// The login reply carries only the communication status. No device data is read from it.
		return new CommandResult<RallaRenCommand>(result, loginCmd); 
	} 

	public async Task<CommResults> SetCBEndPresentation(CancellationToken cancellationToken, Device dev, bool deleteRecordings, bool deleteSnapshots,
		CBPowerOffMode powerOffMode)
	{
		var param = new byte[3];

		// The flags go out as 1 or 0 bytes. The layout is [delete recordings][delete
		// snapshots][power-off mode].
		param[0] = (byte)(deleteRecordings == true ? 1 : 0);
		param[1] = (byte)(deleteSnapshots == true ? 1 : 0);
		param[2] = (byte)powerOffMode;

		return await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken: cancellationToken, dev: dev, header: 9, cmd: (ushort)Cmd.CBEndPresentation,
			"Set_" + Enum.GetName(typeof(Cmd), Cmd.CBEndPresentation), param);
	}

	/// <summary>
	/// Gets the fw update status This method return the complete <see cref="CBFWUpdateState" />
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <param name="dev">The dev.</param>
	/// <returns></returns>
	public async Task<CommandResult<CBFWUpdateState, int>> GetCBFWUpdateState(CancellationToken cancellationToken, Device dev)
	{
		var data = new byte(); //Placeholder. For a full response the response should be ignored
		WPResult<CBFWUpdateState, int> result = await _rallaRenComm.SendCmdAsync<byte, CBFWUpdateState, int>(cancellationToken: cancellationToken, dev: dev,
			header: 8, cmd: (ushort)Cmd.GetCBFWStatus, "Get_" + Enum.GetName(typeof(Cmd), Cmd.GetCBFWStatus), data);
		
		return new CommandResult<CBFWUpdateState, int>(result.CommResult, result.Result, result.ExtraResult);
	}

	/// <summary>
	/// Gets the CB Rauc fw update status
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <param name="dev">The dev.</param>
	/// <param name="addToHistory">Whether the result is added to the history.</param>
	/// <returns></returns>
	public async Task<CommandResult<CBRaucFWUpdateStatusResponse>> GetCBRaucFWUpdateState(CancellationToken cancellationToken, Device dev, bool addToHistory = true)
	{
		CBRaucFWUpdateStatusResponse response = null;
		// Sent as the request byte, asking for the component-name form of the status.
		const byte data = (byte)CBRaucFWUpdateStatusRequest.ComponentName;
		
		var result = await _rallaRenComm.SendCmdAsync<byte, byte[]>(cancellationToken: cancellationToken, dev: dev, header: 8, cmd: (ushort)Cmd.GetCBRaucFWStatus,
			$"Get_{Cmd.GetCBRaucFWStatus}", data);
		
		if((result.CommResult != CommResults.Successful) || (!CBRaucFWUpdateStatusResponse.TryParse(result.Result, out response)))
		{
			// Communication failures and parse failures both end up as InvalidFormat, and the
			// response stays null in both cases.
			result.CommResult = CommResults.InvalidFormat;
		}
		
		var c = new CommandResult<CBRaucFWUpdateStatusResponse>(result.CommResult, response);
		if(addToHistory)
		{
			// Failed results are recorded in the history as well, not only successful ones.
			AddToHistory(dev, typeof(CommandResult<CBRaucFWUpdateStatusResponse>), c);
		}
		return c;
	}
	
	/// <summary>
	/// Starts the fw update.
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <param name="dev">The dev.</param>
	/// <param name="filesize">The filesize.</param>
	/// <returns></returns>
	public async Task<CommResults> SetCBFWUpdateStart(CancellationToken cancellationToken, Device dev, uint filesize)
	{
		return await _rallaRenComm.SendCmdAsync<uint>(cancellationToken: cancellationToken, dev: dev, header: 9, cmd: (ushort)Cmd.SetCBFWSendFile,
			"Set_" + Enum.GetName(typeof(Cmd), Cmd.SetCBFWSendFile), filesize);
	}


	/// <summary>
	/// Set the fw update data.
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <param name="dev">The dev.</param>
	/// <param name="data">The data.</param>
	/// <param name="timeout">The timeout.</param>
	/// <returns></returns>
	public async Task<CommResults> SetCBFWUpdateData(CancellationToken cancellationToken, Device dev, byte[] data, int? timeout = null)
	{
		return await _rallaRenComm.SendCmdAsync(cancellationToken: cancellationToken, dev: dev, header: 0x000D, cmd: (ushort)Cmd.SetCBFWSendFileData,
			"Set_" + Enum.GetName(typeof(Cmd), Cmd.SetCBFWSendFileData), payload: data, timeout);
	}


	public async Task<CommResults> SetCBFWUpdateDataStop(CancellationToken cancellationToken, Device dev)
	{
		return await _rallaRenComm.SendCmdAsync(cancellationToken: cancellationToken, dev: dev, header: 9, cmd: (ushort)Cmd.SetCBFWSendFileEnd,
			"Set_" + Enum.GetName(typeof(Cmd), Cmd.SetCBFWSendFileEnd));
	}

	/// <summary>
	/// Gets the local PIN of the CB.
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <param name="dev">The dev.</param>
	/// <returns></returns>
	public async Task<CommandResult<int>> GetCBPINStatusLocal(CancellationToken cancellationToken, Device dev)
	{
		var pin = new byte[4];
		var result = 0;
		var result1 =  await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken: cancellationToken, dev: dev, header: 8,
			cmd: (ushort)Cmd.CBPINStatusLocal, "Get_" + Enum.GetName(typeof(Cmd), Cmd.CBPINStatusLocal));
		
		if(result1.CommResult == CommResults.Successful)
		{
			if(result1.Result.Length >= 1)
			{
				// Any status other than PinEnabled leaves the PIN at 0 while still reporting
				// Successful.
				if(result1.Result[0] == (byte)CBPINStatusLocal.PinEnabled)
				{
					if(result1.Result.Length == 5)
					{
						// On success the reply is the status byte followed by four ASCII digits.
						// "0042" becomes 42, so leading zeros are lost.
						Array.Copy(result1.Result, 1, pin, 0, 4);
						var d = Encoding.ASCII.GetString(pin); 
						// Four decimal digits fit in Int16 (at most 9999). Non-digit characters
						// make Convert throw FormatException rather than yield InvalidFormat.
						result = Convert.ToInt16(d);
					}
					else
					{
						result1.CommResult = CommResults.InvalidFormat;
					}
				}
			}
            else
            {
				// An empty reply is reported as InvalidFormat, not as a missing PIN.
				result1.CommResult = CommResults.InvalidFormat;
			}

		}

		return new CommandResult<int>(result1.CommResult, result);
	}

	/// <summary>
	/// Get the CB Serialnumber
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <param name="dev">The dev.</param>
	public async Task<CommandResult<int>> GetCBSerialnumber(CancellationToken cancellationToken, Device dev)
	{
		var serialnumber = 0;
		WPResult<byte[]> result = await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken: cancellationToken, dev: dev, header: 8,
			cmd: (ushort)Cmd.CBSerialNumber, "Get_" + Enum.GetName(typeof(Cmd), Cmd.CBSerialNumber));

		if (result.CommResult == CommResults.Successful)
		{
			if(result.Result.Length == 4)
			{
				// Only exactly four bytes are accepted, read most significant first: 00 00 01 00
				// gives 256.
				serialnumber = BinaryPrimitives.ReadInt32BigEndian(result.Result);
			}
			else
			{
				result.CommResult = CommResults.InvalidFormat;
			}
		}

		return new CommandResult<int>(result.CommResult, serialnumber);
	}


	/// <summary>
	/// Gets the CB serial number
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <param name="dev"></param>
	/// <param name="session">Session slot ID</param>
	/// <returns></returns>
	public async Task<CommandResult<int>> GetCBSerialnumber(CancellationToken cancellationToken, Device dev, int session)
	{
		var serialnumber = 0;
		
		WPResult<byte[]> result = await _rallaRenComm.SendCmdAsync<byte[], byte[]>(cancellationToken: cancellationToken, dev: dev, header: 24, (ushort)Cmd.CBSerialNumber, "Get_" + Enum.GetName(typeof(Cmd), Cmd.CBSerialNumber),
			payload: BitConverter.GetBytes(session));

		if (result.CommResult == CommResults.Successful)
		{
			if(result.Result.Length == 4)
			{
				serialnumber = BinaryPrimitives.ReadInt32BigEndian(result.Result);
			}
			else
			{
				result.CommResult = CommResults.InvalidFormat;
			}
		}

		return new CommandResult<int>(result.CommResult, serialnumber);
	}

	/// <summary>
	/// Gets the CB visualizer state.
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <param name="dev">The dev.</param>
	/// <param name="addToHistory">Whether the result is added to the history.</param>
	/// <returns></returns>
	public async Task<CommandResult<CBVisualizerState>> GetCBVisualizerState(CancellationToken cancellationToken, Device dev, bool addToHistory = true)
	{
		WPResult<byte[]> result = await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken: cancellationToken, dev: dev, header: 8, cmd: (ushort)Cmd.GetCBVisualizerStatus,
			"Get_" + Enum.GetName(typeof(Cmd), Cmd.GetCBVisualizerStatus));
		
		if (result.CommResult != CommResults.Successful)
		{
			// Communication failures return a default state and are never added to the history.
			return new CommandResult<CBVisualizerState>(result.CommResult, new());
		}

		// The parse outcome becomes the reported status, so a received but malformed reply still
		// comes back as a failure.
		var strResult = result.Result.TryParseVisualizerState(out var state);
		var cRes = new CommandResult<CBVisualizerState>(strResult, state);
		if(addToHistory)
		{
			AddToHistory(dev, typeof(CommandResult<CBVisualizerState>), cRes);
		}
		return cRes;
	}
}
