/*
 * Returns a new integer session id for a device.
 */
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Interfaces;

public interface IDeviceSessionService {
    int GetNewSessionId(Device device);
}
