namespace LorviRio.MgmtTool.Api.Dto
{
    /// <summary>
    /// Progress of the action currently running on a device
    /// </summary>
    public class ReportProgressDto
    {
        public int Progress { get; set; }
    }
}
