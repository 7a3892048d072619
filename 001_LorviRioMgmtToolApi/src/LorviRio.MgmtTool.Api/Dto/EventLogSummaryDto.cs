namespace LorviRio.MgmtTool.Api.Dto
{
    /// <summary>
    /// Event-log totals plus a flag telling whether a notification is due.
    /// </summary>
    public class EventLogSummaryDto
    {
        public int TotalCount { get; set; }

        public int UnreadCount { get; set; }

        /// <summary>
        /// Failed entries arrived since start that are not read yet
        /// </summary>
        public bool ShowNotification { get; set; }
    }
}
