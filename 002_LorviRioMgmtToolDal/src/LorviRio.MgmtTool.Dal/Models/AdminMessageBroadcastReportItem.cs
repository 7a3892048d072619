/*
 * One device's result in a broadcast report: its id, description and delivery state.
 */
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Dal.Models;

public class AdminMessageBroadcastReportItem
{
    public string DeviceId { get; set; }
    public AdminMessageBroadcastState State { get; set; }
    public string DeviceDescription { get; set; }
}
