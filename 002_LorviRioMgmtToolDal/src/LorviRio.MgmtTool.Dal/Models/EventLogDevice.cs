/*
 * Per-device line of an event log entry. It keeps the device's serial, address, description,
 * firmware and tenant as they were, plus that device's own result and error text; EventLogId links
 * it to its parent.
 */
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Dal.Models
{
    public class EventLogDevice : BaseModel<EventLogDevice>
    {
        public string SerialNumber { get; set; }
        public string IpAddress { get; set; }
        public string Description { get; set; }
        public string FWVersion { get; set; }
        public int TenantId { get; set; }
        public EventResult State { get; set; }
        public string ErrorMessage { get; set; }
        public int EventLogId { get; set; }

        public virtual EventLog EventLog { get; set; }
    }
}
