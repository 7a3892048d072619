/*
 * Result of a system check: the time it ran, its overall success and its items. Each item has a
 * title, description, success flag and message, and an action with its tooltip.
 */
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class SystemCheckDto
    {
        public DateTime ExecutionTime { get; set; }

        public bool Success { get; set; }

        public SystemCheckItemDto[] Items { get; set; }
    }

    public class SystemCheckItemDto
    {
        public string Title { get; set; }

        public string Description { get; set; }

        public bool Success { get; set; }

        public string Message { get; set; }

        public SystemCheckAction Action { get; set; }

        public string ActionTooltip { get; set; }
    }
}
