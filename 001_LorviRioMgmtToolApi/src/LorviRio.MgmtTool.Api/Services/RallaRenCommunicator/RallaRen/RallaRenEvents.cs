/*
 * Relays device-transfer progress through one static event shared by the whole process. CommEvent
 * calls every subscriber synchronously on the caller's thread and does nothing when none is
 * attached.
 */
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen
{
    /// <summary>
    /// Progress of long-running device transfers
    /// </summary>
    public static class RallaRenEvents
    {
        public static event Action<Device, uint, string> CommEventRaised;

        public static void CommEvent(Device dev, uint percentDone, string message)
        {
            CommEventRaised?.Invoke(dev, percentDone, message);
        }
    }
}
