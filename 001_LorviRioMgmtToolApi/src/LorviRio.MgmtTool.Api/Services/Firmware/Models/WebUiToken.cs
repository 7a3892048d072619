namespace LorviRio.MgmtTool.Api.Services.Firmware.Models
{
    /// <summary>
    /// Content of a token that grants access to the web UI of a device, hosted by this server
    /// </summary>
    public class WebUiToken
    {
        public string DeviceId { get; set; }

        /// <summary>
        /// Build number of the device firmware; the hosted web UI files are kept per build number
        /// </summary>
        public string BuildNumber { get; set; }

        /// <summary>
        /// Address of the device the web UI belongs to
        /// </summary>
        public string Hostname { get; set; }
    }
}
