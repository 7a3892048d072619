/*
 * Records one device's outcome in an event: its serial number, IP address, description, optional
 * firmware version, result, error message and optional tenant.
 */
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class EventLogDeviceDto
    {
        public string SerialNumber { get; set; }

        public string IPAddress { get; set; }

        public string Description { get; set; }

        public string? FWVersion { get; set; }

        public EventResult State { get; set; }

        public string ErrorMessage { get; set; }

        public int? TenantId { get; set; }
    }
}
