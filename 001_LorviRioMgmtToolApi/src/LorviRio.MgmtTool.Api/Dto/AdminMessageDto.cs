/*
 * Transfers an admin message with its id, tenant, type, content, active flag, creation time, tags
 * and an optional nested broadcast report.
 */
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class AdminMessageDto
    {
        public DateTime CreatedAt { get; set; }

        public int Id { get; set; }

        public bool Active { get; set; }

        public AdminMessageType Type { get; set; }

        public string Content { get; set; }

        public int TenantId { get; set; }

        public TagDto[] Tags { get; set; }

        public AdminMessageBroadcastReportDto BroadcastReport { get; set; }
    }
}
