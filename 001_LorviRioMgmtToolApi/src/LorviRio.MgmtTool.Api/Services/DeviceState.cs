/*
 * Holds one device's identifier, its target operating state and an optional progress value.
 */
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Services
{
    public class DeviceStateTransition
    {
        public string DeviceId { get; set; }
        public OperatingState TargetOperatingState { get; set; }
        /// <summary>
        /// Nullable, so it can carry no progress value.
        /// </summary>
        public int? Progress { get; set; }
    }
}
