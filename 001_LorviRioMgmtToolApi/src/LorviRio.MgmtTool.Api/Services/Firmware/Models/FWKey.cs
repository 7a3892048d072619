namespace LorviRio.MgmtTool.Api.Services.Firmware.Models
{
    /// <summary>
    /// Identifies a running firmware download: by url (raucb) or by FWType, FWGroup and version (wgz)
    /// </summary>
    public record FWKey(string Id)
    {
        public FWKey(int fwType, int fwGroup, string version) : this($"{fwType}:{fwGroup}:{version}")
        {
        }
    }
}
