/*
 * Describes a device's connection state and operating state, plus an optional progress payload.
 */
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class DeviceStateDto
    {
        public string DeviceId { get; set; }

        public ConnectionState ConnectionState { get; set; }

        public OperatingState OperatingState { get; set; }

        public ReportProgressDto? Payload { get; set; }
    }
}
