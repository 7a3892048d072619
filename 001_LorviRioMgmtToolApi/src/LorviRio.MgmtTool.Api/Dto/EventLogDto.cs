/*
 * Describes one event log entry: when it ran, its correlation id, trigger, result, user and user
 * action, target, and affected-device count. It also holds the per-device logs and a
 * read-acknowledge flag.
 */
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class EventLogDto
    {
        public int Id { get; set; }

        public DateTime ExecutionDate { get; set; }

        public string CorrelationId { get; set; }

        public EventTrigger Trigger { get; set; }

        public string? TriggerInfo { get; set; }

        public EventResult Result { get; set; }

        public string? UserName { get; set; }

        public UserAction UserAction { get; set; }

        public string? Target { get; set; }

        public int AffectedDevices { get; set; }

        public EventLogDeviceDto[] DeviceLogs { get; set; }

        public bool ReadAcknowledge { get; set; }
    }
}
