/*
 * Reads network and system state from a device over the device channel. Each method picks a
 * command code and sends it through the shared communicator, labelled "Get_" plus the command's
 * name. It then turns the raw reply into a typed CommandResult. Numeric replies are narrowed to a
 * byte and kept only if they match a defined enum member. Any other value is logged as a warning
 * and marked ErrorSystem, and the enum's default is kept. Three of the getters can also record
 * their result in the device history when the caller asks.
 */
using System.Net;
using Microsoft.Net.Http.Headers;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.RallaRen;
using LorviRio.VP4Monitor;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using LorviRio.MgmtTool.Api.Hubs;
using Microsoft.EntityFrameworkCore;
using LorviRio.MgmtTool.Dal;
using Microsoft.AspNetCore.Hosting;
using System.Xml.Serialization;
using LorviRio.MgmtTool.Shared.RallaRen.File;
using LorviRio.MgmtTool.Shared;
using Microsoft.AspNetCore.Http.HttpResults;

namespace LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen
{
    public partial class Commands
    {
        public async Task<CommandResult<string>> GetMACAddress(CancellationToken cancellationToken, Device dev, CBInterfaceType desiredMac)
        {
            // Any interface type other than WWAN or WLAN falls back to the general MAC command.
            Cmd cmdMAC = Cmd.MACAddress;
            if (desiredMac == CBInterfaceType.WWAN) cmdMAC = Cmd.CellularMACAddress;
            if (desiredMac == CBInterfaceType.WLAN) cmdMAC = Cmd.WirelessMACAddress;
            var result = await _rallaRenComm.SendCmdAsync<string>(cancellationToken, dev, WPChannel.Device, (ushort)cmdMAC, $"Get_{Enum.GetName(typeof(Cmd), cmdMAC)}");
            // Stays empty when communication fails, so callers get an empty string rather than
            // null on a non-Ok result.
            string macstr = "";
            if (result.CommResult == CommResults.Ok)
            {
                macstr = result.Result;
                // The only check is the length, which fits six hex pairs with five separators,
                // such as "00:11:22:33:44:55". The received text is still returned even when the
                // status is downgraded.
                if (string.IsNullOrEmpty(macstr) || macstr.Length != 17)
                {
                    _logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, nameof(GetCBMACAddress), macstr);
                    result.CommResult = CommResults.ErrorSystem;
                }
            }
            return new CommandResult<string>(result.CommResult, macstr);
        }
        public async Task<CommandResult<System.Net.IPAddress>> GetNetworkIPAddress(CancellationToken cancellationToken, Device dev, CBInterfaceType interfaceType)
        {
            // Ethernet is the default for every interface type not matched in the switch below.
            Cmd Cmd = Cmd.IPAddressEthernet;
            switch (interfaceType)
            {
                case CBInterfaceType.WWAN: Cmd = Cmd.IPAddressCellular; break;
                case CBInterfaceType.WLAN: Cmd = Cmd.IPAddressWireless; break;
                default: break;
            }
            // The reply is raw address bytes. The IPAddress constructor takes 4 bytes for IPv4 or
            // 16 for IPv6 and throws for any other length, so it does not return a failed result
            // in that case.
            var result = await _rallaRenComm.SendCmdAsync<byte[]>(cancellationToken, dev, WPChannel.Device, (ushort)Cmd, $"Get_{Enum.GetName(typeof(Cmd), Cmd)}");
            if (result.CommResult == CommResults.Ok)
                return new CommandResult<System.Net.IPAddress>(result.CommResult, new IPAddress(result.Result));
            else
                return new CommandResult<System.Net.IPAddress>(result.CommResult, System.Net.IPAddress.None);
        }


        public async Task<CommandResult<CBLANStatus>> GetCBLAN2Status(CancellationToken cancellationToken, Device dev)
        {
            // Follows the same pattern as GetCBLANStatus and differs only in the command code.
            var result = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken, dev, WPChannel.Device, (ushort)Cmd.LAN2Status, $"Get_{Enum.GetName(typeof(Cmd), Cmd.LAN2Status)}");
            // This is the enum's zero value. It is returned whenever communication fails or the
            // reply is not a defined member.
            CBLANStatus resultValue = default;
            if (result.CommResult == CommResults.Ok)
            {
                // In the default unchecked context, the cast keeps only the low 8 bits. For
                // example, a reply of 0x0102 becomes 0x02 and can still pass the check below.
                var byteValue = (byte)result.Result;
                // Enum.IsDefined is given a byte, so CBLANStatus must have byte as its underlying
                // type. Otherwise the call throws instead of returning false.
                if (Enum.IsDefined(typeof(CBLANStatus), byteValue))
                    resultValue = (CBLANStatus)byteValue;
                else
                {
                    _logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, nameof(GetCBLAN2Status), byteValue);
                    // Communication succeeded, but the value is unusable, so the status is
                    // downgraded and resultValue keeps its default.
                    result.CommResult = CommResults.ErrorSystem;
                }
            }
            return new CommandResult<CBLANStatus>(result.CommResult, resultValue);
        }
        public async Task<CommandResult<CBLANStatus>> GetCBLANStatus(CancellationToken cancellationToken, Device dev)
        {
            var result = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken, dev, WPChannel.Device, (ushort)Cmd.LANStatus, $"Get_{Enum.GetName(typeof(Cmd), Cmd.LANStatus)}");
            CBLANStatus resultValue = default;
            if (result.CommResult == CommResults.Ok)
            {
                var byteValue = (byte)result.Result;
                if (Enum.IsDefined(typeof(CBLANStatus), byteValue))
                    resultValue = (CBLANStatus)byteValue;
                else
                {
                    _logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, nameof(GetCBLANStatus), byteValue);
                    result.CommResult = CommResults.ErrorSystem;
                }
            }
            return new CommandResult<CBLANStatus>(result.CommResult, resultValue);
        }
        public async Task<CommandResult<CBHdmiAutoOff>> GetCBHdmiAutoOff(CancellationToken cancellationToken, Device dev)
        {
            var result = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken, dev, WPChannel.Device, (ushort)Cmd.HdmiAutoOffValue, $"Get_{Enum.GetName(typeof(Cmd), Cmd.HdmiAutoOffValue)}");
            CBHdmiAutoOff resultValue = default;
            if (result.CommResult == CommResults.Ok)
            {
                // Same low-byte narrowing as the LAN getters, so CBHdmiAutoOff also needs a byte
                // underlying type for IsDefined.
                var byteValue = (byte)result.Result;
                if (Enum.IsDefined(typeof(CBHdmiAutoOff), byteValue))
                    resultValue = (CBHdmiAutoOff)byteValue;
                else
                {
                    _logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, nameof(GetCBHdmiAutoOff), byteValue);
                    result.CommResult = CommResults.ErrorSystem;
                }
            }
            return new CommandResult<CBHdmiAutoOff>(result.CommResult, resultValue);
        }

        /// <summary>
        /// The addToHistory flag is off by default. Only these last three getters offer it.
        /// </summary>
        public async Task<CommandResult<CBPower>> GetCBPower(CancellationToken cancellationToken, Device dev, bool addToHistory=false)
        {
            var result = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken, dev, WPChannel.Device, (ushort)Cmd.SystemPower, $"Get_{Enum.GetName(typeof(Cmd), Cmd.SystemPower)}");
            CBPower resultValue = default;
            if (result.CommResult == CommResults.Ok)
            {
                var byteValue = (byte)result.Result;
                if (Enum.IsDefined(typeof(CBPower), byteValue))
                    resultValue = (CBPower)byteValue;
                else
                {
                    _logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, nameof(GetCBPower), byteValue);
                    result.CommResult = CommResults.ErrorSystem;
                }
            }
            // Built once so that the same instance is both recorded and returned.
            var cmdResult = new CommandResult<CBPower>(result.CommResult, resultValue);
            // Recording happens after validation, so failed reads and ErrorSystem downgrades also
            // go into the history along with their status.
            if (addToHistory) AddToHistory(dev, typeof(CommandResult<CBPower>), cmdResult);
            return cmdResult;
        }
        public async Task<CommandResult<CBPowerDownMode>> GetCBPowerDownMode(CancellationToken cancellationToken, Device dev, bool addToHistory=false)
        {
            var result = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken, dev, WPChannel.Device, (ushort)Cmd.SystemPowerDownMode, $"Get_{Enum.GetName(typeof(Cmd), Cmd.SystemPowerDownMode)}");
            CBPowerDownMode resultValue = default;
            if (result.CommResult == CommResults.Ok)
            {
                // The narrowed byte is checked against CBPowerDownMode, which must also be
                // byte-based for IsDefined not to throw.
                var byteValue = (byte)result.Result;
                if (Enum.IsDefined(typeof(CBPowerDownMode), byteValue))
                    resultValue = (CBPowerDownMode)byteValue;
                else
                {
                    _logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, nameof(GetCBPowerDownMode), byteValue);
                    result.CommResult = CommResults.ErrorSystem;
                }
            }
            // A result flagged ErrorSystem still carries the default CBPowerDownMode, so callers
            // must check CommResult before trusting the value.
            var cmdResult = new CommandResult<CBPowerDownMode>(result.CommResult, resultValue);
            if (addToHistory) AddToHistory(dev, typeof(CommandResult<CBPowerDownMode>), cmdResult);
            return cmdResult;
        }
        /// <summary>
        /// Same read, validate and optionally record sequence as GetCBPower, using the
        /// presenting-state command.
        /// </summary>
        public async Task<CommandResult<CBPresentingState>> GetCBPresentingState(CancellationToken cancellationToken, Device dev, bool addToHistory=false)
        {
            var result = await _rallaRenComm.SendCmdAsync<uint>(cancellationToken, dev, WPChannel.Device, (ushort)Cmd.SystemPresentingState, $"Get_{Enum.GetName(typeof(Cmd), Cmd.SystemPresentingState)}");
            CBPresentingState resultValue = default;
            if (result.CommResult == CommResults.Ok)
            {
                var byteValue = (byte)result.Result;
                if (Enum.IsDefined(typeof(CBPresentingState), byteValue))
                    resultValue = (CBPresentingState)byteValue;
                else
                {
                    _logger.LogWarning("/S={serial} {method} Received unexpected response-value '{response}'", dev.SerialNumber, nameof(GetCBPresentingState), byteValue);
                    result.CommResult = CommResults.ErrorSystem;
                }
            }
            var cmdResult = new CommandResult<CBPresentingState>(result.CommResult, resultValue);
            // The history key is the closed generic result type. Each getter therefore records
            // under its own type and not under a shared one.
            if (addToHistory) AddToHistory(dev, typeof(CommandResult<CBPresentingState>), cmdResult);
            return cmdResult;
        }
    }
}
