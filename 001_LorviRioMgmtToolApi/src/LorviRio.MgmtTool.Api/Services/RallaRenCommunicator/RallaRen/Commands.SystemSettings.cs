/*
 * These methods read and write device system settings through _rallaRenComm. Each one picks a
 * command number, sometimes by interface type or by dev.IsPF4OrPF5, sends it with SendCmdAsync,
 * and then either wraps the link status and a decoded value in a CommandResult or returns the bare
 * CommResults for set commands. Several getters check the decoded value. If it is not a defined
 * enum member or does not have the expected shape, they log a warning and replace eOk with
 * eErrResponseMask while keeping a default value. Backup and restore use the same framing: a
 * leading action byte followed by the settings payload.
 */
using System;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Shared.RallaRen;
using LorviRio.MgmtTool.Dal.Models;
using System.Net;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Shared;
using System.IO.Compression;
using SharpCompress.Compressors.BZip2;
using System.Threading;

namespace LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen
{
    public partial class Commands
    {
		#region GetVZ2FWUpdateState //0x401D
		public async Task<CommandResult<VZ2FWUpdateState>> GetVZ2FWUpdateState(CancellationToken cancellationToken, Device dev)
		{    
            // This default is returned when the send fails or when the received byte is not a
            // defined state.
            VZ2FWUpdateState tmpResult = VZ2FWUpdateState.FW_UPDATE_IDLE;
			var tmp = await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken, dev, (ushort)Cmd._Get, (ushort)Cmd.VZ2FWUpdateState, $"Get_{Cmd.VZ2FWUpdateState}");
			if (tmp.CommResult == CommResults.eOk)
			{
				byte[] result = tmp.Result;
				// Only the first response byte is decoded, and any further bytes are ignored.
				if (Enum.IsDefined(typeof(VZ2FWUpdateState), result[0]))
					tmpResult = (VZ2FWUpdateState)result[0];
				else
				{
					_logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, nameof(GetVZ2FWUpdateState), result[0]);
					// Overwriting eOk tells callers the reply was unusable, even though the link
					// worked and the value stays FW_UPDATE_IDLE.
					tmp.CommResult = CommResults.eErrResponseMask;
				}
			}

			return new CommandResult<VZ2FWUpdateState>(tmp.CommResult, tmpResult); 
		}
		#endregion


		#region GetVZ2MacAddress //0x4301
		public async Task<CommandResult<IPAddress>> GetVZ2MacAddress(CancellationToken cancellationToken, Device dev, VZ2InterfaceType desiredMac)
		{
			#region get data
			Cmd cmdNum = Cmd.VZ2MacAddressWired;
			if (desiredMac == VZ2InterfaceType.Wifi)
				cmdNum = Cmd.VZ2MacAddressWireless;

			WPResult<byte[]> tmp = await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken, dev, (ushort)Cmd._Get, (ushort)cmdNum, $"Get_{cmdNum}");
			#endregion

			// On success the raw response bytes become the IPAddress, and on any failure
			// IPAddress.None is returned instead.
			return new CommandResult<IPAddress>(tmp.CommResult, tmp.CommResult == CommResults.eOk ? new IPAddress(tmp.Result) : IPAddress.None);
		}
		#endregion


        #region GetVZ2MACAddress //0x430C
        public async Task<CommandResult<string>> GetVZ2MACAddress(CancellationToken cancellationToken, Device dev, VZ2InterfaceType desiredMac)
        {
            #region get data
            Cmd cmdNum = Cmd.VZ2MacAddressWiredString;
            if (desiredMac == VZ2InterfaceType.Wifi)
                cmdNum = Cmd.VZ2MacAddressWirelessString;

            string result = "";
            WPResult<string> tmp = await _rallaRenComm.SendCmdAsync<string>(cancellationToken, dev, (ushort)Cmd._Get, (ushort)cmdNum, $"Get_{cmdNum}");
            if (tmp.CommResult == CommResults.eOk)
            {
                result = tmp.Result;
				// Only the length is checked, not the characters. For example, "AA:BB:CC:DD:EE:FF"
				// has exactly 17. A flagged string is still returned as the value.
				if (String.IsNullOrEmpty(result) || result.Length != 17)
				{
					_logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, nameof(GetVZ2MACAddress), result);
					tmp.CommResult = CommResults.eErrResponseMask;
				}									
            }
            #endregion

            return new CommandResult<string>(tmp.CommResult, result);
        }
        #endregion


        #region GetVZ2StandbyMode //0x4410
        public async Task<CommandResult<VZ2StandbyMode>> GetVZ2StandbyMode(CancellationToken cancellationToken, Device dev, bool addToHistory = true)
		{
            VZ2StandbyMode tmpResult = VZ2StandbyMode.Basic;
			var tmp = await _rallaRenComm.SendCmdAsync<UInt32>(cancellationToken, dev, (ushort)Cmd._Get, (ushort)Cmd.VZ2StandbyMode, $"Get_{Cmd.VZ2StandbyMode}");
			if (tmp.CommResult == CommResults.eOk)
			{
				// The UInt32 is cut to its low byte before the enum check, so 0x00000102 is read
				// as 0x02.
				byte result = (byte)tmp.Result;
				if (Enum.IsDefined(typeof(VZ2StandbyMode), result))
					tmpResult = (VZ2StandbyMode)result;
				else
				{
					_logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, nameof(GetVZ2StandbyMode), result);
					tmp.CommResult = CommResults.eErrResponseMask;
				}
			}

			var commandResult = new CommandResult<VZ2StandbyMode>(tmp.CommResult, tmpResult);

			// History records the result whether it succeeded or failed. Callers pass false to
			// skip recording.
			if (addToHistory)
				AddToHistory(dev, commandResult.GetType(), commandResult);

			return commandResult;
		}
		#endregion


		#region GetVZPowerDownMode //0x0039
		public async Task<CommandResult<VZPowerDownMode>> GetVZPowerDownMode(CancellationToken cancellationToken, Device dev)
		{    
			VZPowerDownMode tmpResult = VZPowerDownMode.Normal;
			var tmp = await _rallaRenComm.SendCmdAsync<UInt32>(cancellationToken, dev, (ushort)0, (ushort)Cmd.VZPowerDownMode, $"Get_{Cmd.VZPowerDownMode}");
			if (tmp.CommResult == CommResults.eOk)
			{
				byte result = (byte)tmp.Result;
				if (Enum.IsDefined(typeof(VZPowerDownMode), result))
					tmpResult = (VZPowerDownMode)result;
				else
				{
					_logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, nameof(GetVZPowerDownMode), result);
					tmp.CommResult = CommResults.eErrResponseMask;
				}
			}

			return new CommandResult<VZPowerDownMode>(tmp.CommResult, tmpResult);
		}
		#endregion




		#region GetSystemSettingsBackup / RestoreSystemSettings

		public async Task<CommandResult<byte[]>> GetSystemSettingsBackup(CancellationToken cancellationToken, Device dev)
	    {
		    var cmdNumber = Cmd.SystemSettingsBackup;
		    if (dev.IsPF4OrPF5)
			    cmdNumber = Cmd.SystemSettingsBackup_PF4_PF5;

            byte[] tmpParam = null;
			// The single parameter byte 0x00 is sent with the request, and the reply starts with a
			// byte that is checked against zero below.
			var tmp = await _rallaRenComm.SendCmdAsync<byte,byte[]>(cancellationToken, dev, (ushort)Cmd._Get, (ushort)cmdNumber, $"Get_{cmdNumber}", 0x00); // type "all" in order to KEEP old behaviour.
			if (tmp.CommResult == CommResults.eOk)
			{
                int remainingBytesCount = 1;
				// The first response byte is stripped, so a 101-byte reply yields a 100-byte
				// backup.
				int newLength = tmp.Result.Length - remainingBytesCount;
				// A non-zero leading byte is only logged, and the remaining bytes are still
				// returned as the backup.
				if (tmp.Result[0] != 0)
				{
					_logger.LogError($"<{nameof(GetSystemSettingsBackup)}> received an unexpected action at result[0]={tmp.Result[0]}");
				}

				// Resizing the null reference creates a new array of newLength. When the send
				// fails, tmpParam stays null and is returned that way.
				Array.Resize(ref tmpParam, newLength);
                Array.Copy(tmp.Result, remainingBytesCount, tmpParam, 0, newLength);
			}

			return new CommandResult<byte[]>(tmp.CommResult, tmpParam);
		}



	    public async Task<CommResults> RestoreSystemSettings(CancellationToken cancellationToken, Device dev, byte[] param, CBSystemRestoreAction action)
	    {
		    var cmdNumber = Cmd.CSystemRestoreStatus;
		    if (dev.IsPF4OrPF5)
			    cmdNumber = Cmd.CSystemRestoreStatus_PF4_PF5;
            // The frame mirrors the backup layout, with the action byte at index 0 followed by the
            // payload. A 100-byte backup is therefore sent as 101 bytes.
            byte[] tmpParam = new byte[1 + param.Length];
            tmpParam[0] = (byte)action;
            Array.Copy(param, 0, tmpParam, 1, param.Length);
            CommResults res = await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken, dev, (ushort)OperCodeFuncNet.oCSet, (ushort)cmdNumber, $"Set_{cmdNumber}", tmpParam);
		    return res;
		}

		#endregion

		#region GetSystemRestoreStatus // 0xCD02
		public async Task<CommandResult<CBSystemRestoreStatus>> GetSystemRestoreStatus(CancellationToken cancellationToken, Device dev)
		{
			// This uses the same command numbers as RestoreSystemSettings but a different
			// operation code, oCTransStatus instead of oCSet.
			var cmd = dev.IsPF4OrPF5 ? Cmd.CSystemRestoreStatus_PF4_PF5 : Cmd.CSystemRestoreStatus;
			var tmp = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken, dev, (ushort)OperCodeFuncNet.oCTransStatus, (ushort)cmd, $"Get_{cmd}");
			if (tmp.CommResult == CommResults.eOk)
			{
				// The uint is cast directly without an enum check, so any value the device sends
				// passes through unchanged.
				return new CommandResult<CBSystemRestoreStatus>(tmp.CommResult, (CBSystemRestoreStatus)tmp.Result);
			}

			return new CommandResult<CBSystemRestoreStatus>(tmp.CommResult, CBSystemRestoreStatus.Undefined);
		}
		#endregion

    
		#region SendCBAdminMessage


		public async Task<CommResults> SendCBAdminMessage(CancellationToken cancellationToken, Device dev, CBAdminMessageType type, CBAdminMessageAction action, string messageContent)
		{
			var cmdNr = dev.IsPF4OrPF5 ? Cmd.AdminPanelMsgPF4PF5 : Cmd.AdminPanelMsg;
			// The payload is the type byte, then the action byte, then the UTF-8 bytes of the
			// message. For example, "Hi" produces a 4-byte payload.
			return await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken, dev, (ushort)OperCodeFuncNet.oCSet, (ushort)cmdNr, $"Set_{cmdNr}", [(byte)type, (byte)action, .. System.Text.Encoding.UTF8.GetBytes(messageContent)]);
		}
		#endregion
    }
}
