/*
 * Returns a host string for the given device.
 */
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Interfaces;

public interface IHostManager {
    string GetHost(Device device);
}
