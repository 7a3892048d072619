/*
 * Plain data holder for one device's identity, online state, IP address, tenant, version and
 * build, description and tags; the string and array properties stay null unless set.
 */
namespace LorviRio.MgmtTool.Api.Dto.Public
{
    public class DeviceInfo
    {
        public long SerialNumber { get; set; }
        public bool IsOnline { get; set; }
        public string DeviceName { get; set; }
        public string DeviceType { get; set; }
        public string IpAddress { get; set; }
        public string Tenant { get; set; } 
        public string Version { get; set; }
        public string BuildNumber { get; set; }
        public string Description { get; set; }
        public string[] Tags { get; set; }
    }
}
