/*
 * Asynchronously gets ConnectedDeviceData for one device; the token allows the caller to cancel.
 */
using System.Threading;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Interfaces
{
    public interface IConnectedDeviceDataProvider
    {
        Task<ConnectedDeviceData> GetConnectedDeviceData(Device device, CancellationToken token);
    }
}
