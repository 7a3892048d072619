using Newtonsoft.Json;

namespace LorviRio.MgmtTool.Dal.Models;

/// <summary>
/// Result of sending an admin-message to its target devices (stored as JSON in AdminMessage.BroadcastReport)
/// </summary>
public class AdminMessageBroadcastReport
{
    public int AdminMessageId { get; set; }
    public bool Active { get; set; }
    public bool Success { get; set; }
    public DateTime Timestamp { get; set; }
    public List<AdminMessageBroadcastReportItem> Items { get; set; } = new();

    public override string ToString()
    {
        return JsonConvert.SerializeObject(this);
    }
}
