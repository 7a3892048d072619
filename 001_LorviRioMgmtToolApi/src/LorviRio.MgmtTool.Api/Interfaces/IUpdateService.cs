/*
 * Adds a read of the available UpdateInfo to the inherited Trigger method.
 */
using LorviRio.MgmtTool.Api.Models;

namespace LorviRio.MgmtTool.Api.Interfaces
{
    public interface IUpdateService : ITriggeredService
    {
        public UpdateInfo GetAvailableVersion();
    }
}
