/*
 * Stored audit record of one event: when it ran, what triggered it, its result, the acting user
 * and action, the target and how many devices it touched. Per-device entries hang off DeviceLogs,
 * and a correlation id can tie related records together.
 */
using System;
using System.Collections.Generic;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Dal.Models
{
    public class EventLog : BaseModel<EventLog>
    {
        public DateTime ExecutionDate { get; set; }
        public EventTrigger Trigger { get; set; }
        public string TriggerInfo { get; set; }
        public EventResult Result { get; set; }
        public string UserName { get; set; }
        public UserAction UserAction { get; set; }
        public string Target { get; set; }
        public int AffectedDevices { get; set; }
        public bool NotificationSent { get; set; }
        public bool ReadAcknowledge { get; set; }
        public string CorrelationId { get; set; }

        public virtual ICollection<EventLogDevice> DeviceLogs { get; set; }
    }
}
