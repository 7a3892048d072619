/*
 * Declares sending commands to a Device and reading replies, access checks and removal of
 * per-device communicators; each send takes the token, device, header, command code, a command
 * name and an optional timeout.
 */
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Services;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Interfaces
{
    public interface IRallaRenCommunicator
    {

        /// <summary>
        /// Generic forms: P is the payload type, R the reply type and V a second reply type; sends
        /// without R return a bare CommResults.
        /// </summary>
        Task<CommResults> SendCmdAsync(CancellationToken cancellationToken, Device dev, ushort header, ushort cmd, string cmdName, int? timeout = null);
        Task<WPResult<R>> SendCmdAsync<R>(CancellationToken cancellationToken, Device dev, ushort header, ushort cmd, string cmdName, int? timeout = null);
        Task<CommResults> SendCmdAsync<P>(CancellationToken cancellationToken, Device dev, ushort header, ushort cmd, string cmdName, P payload, int? timeout = null);
        Task<WPResult<R>> SendCmdAsync<P, R>(CancellationToken cancellationToken, Device dev, ushort header, ushort cmd, string cmdName, P payload, int? timeout = null);
        Task<WPResult<R, V>> SendCmdAsync<P, R, V>(CancellationToken cancellationToken, Device dev, ushort header, ushort cmd, string cmdName, P payload, int? timeout = null);

        Task<AccessPermittedResult> EnsureAccessPermitted(CancellationToken cancellationToken, Device dev, LoginCredentials credentials);

        Task<bool> IsAdminPinRequired(CancellationToken cancellationToken, Device dev);

        /// <summary>
        /// Removal works by device or by communicator id, and each form reports its outcome as a
        /// bool.
        /// </summary>
        bool RemoveCommunicator(Device device);

        bool RemoveCommunicatorById(string communicatorId);

        void Init(IDeviceService deviceService);
    }
}
