/*
 * Describes how an admin message was broadcast: the message id, success and active flags, a
 * timestamp, and one item per device with that device's broadcast state and description.
 */
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class AdminMessageBroadcastReportDto
    {
        public int AdminMessageId { get; set; }

        public bool Success { get; set; }

        public bool Active { get; set; }

        public DateTime Timestamp { get; set; }

        public AdminMessageBroadcastReportItemDto[] Items { get; set; }
    }

    public class AdminMessageBroadcastReportItemDto
    {
        public AdminMessageBroadcastState State { get; set; }

        public string DeviceDescription { get; set; }
    }
}
