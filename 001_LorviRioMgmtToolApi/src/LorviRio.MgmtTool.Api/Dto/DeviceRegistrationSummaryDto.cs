/*
 * Three flags controlling a list reload, menu highlighting and a notification.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class DeviceRegistrationSummaryDto
    {
        public bool ReloadListData { get; set; }

        public bool HighlightMenuItem { get; set; }

        public bool DisplayNotification { get; set; }
    }
}
