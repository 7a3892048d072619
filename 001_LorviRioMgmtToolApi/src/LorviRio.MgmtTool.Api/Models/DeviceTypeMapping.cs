/*
 * Holds an old id and a new id for one device type name.
 */
namespace LorviRio.MgmtTool.Api.Models
{
    public class DeviceTypeMapping
    {
        public int IdOld { get; set; }

        public int IdNew { get; set; }

        public string DeviceType { get; set; }
    }
}
