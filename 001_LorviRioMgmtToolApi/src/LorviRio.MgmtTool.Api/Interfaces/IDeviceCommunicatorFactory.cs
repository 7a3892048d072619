/*
 * Creates a device communicator for one device with a given timeout.
 */
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Interfaces;

public interface IDeviceCommunicatorFactory {
    IDeviceCommunicator Create(Device dev, int timeout);
}
