/*
 * Reads the serial number, display name, firmware version, IP address and power state of a VZ2
 * attached to a CB, one command after another. Data is returned as valid only if all five reads
 * succeed.
 */
using System.Threading;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.ConnectedDevice
{
    /// <summary>
    /// Reads the data of a VZ2 (PF4/PF5) connected to a CB
    /// </summary>
    public class VZ2ConnectedDeviceDataProvider : IConnectedDeviceDataProvider
    {
        private readonly Commands _cmds;

        public VZ2ConnectedDeviceDataProvider(Commands cmds)
        {
            _cmds = cmds;
        }

        public async Task<ConnectedDeviceData> GetConnectedDeviceData(Device device, CancellationToken token)
        {
            // The reads run sequentially with the same token, so their total time is the sum of
            // the five round trips.
            var serial = await _cmds.GetVZ2SerialNumber(token, device);
            var name = await _cmds.GetVZ2DisplayName(token, device);
            var version = await _cmds.GetVZ2FWVersion(token, device);
            var ip = await _cmds.GetVZ2IpAddress(token, device);
            var power = await _cmds.GetVZPower(token, device, false);

            // One failed read makes the whole result invalid, and no partial data is kept.
            if (serial.CommResult != CommResults.OK || name.CommResult != CommResults.OK || version.CommResult != CommResults.OK
                || ip.CommResult != CommResults.OK || power.CommResult != CommResults.OK)
                return new ConnectedDeviceData(false);

            // IsOn is true only for the Online power value. A null IP value gives a null
            // IpAddress.
            return new ConnectedDeviceData(true)
            {
                SerialNumber = serial.Value.ToString(),
                DisplayName = name.Value,
                FWVersion = version.Value,
                IpAddress = ip.Value?.ToString(),
                IsOn = power.Value == VZPower.Online,
            };
        }
    }
}
