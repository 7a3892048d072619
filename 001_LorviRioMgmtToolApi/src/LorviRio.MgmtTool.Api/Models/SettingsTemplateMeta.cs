using System;

namespace LorviRio.MgmtTool.Api.Models
{
    /// <summary>
    /// Description of an exported settings template
    /// </summary>
    public class SettingsTemplateMeta
    {
        public string Name { get; set; }

        public int DeviceTypeId { get; set; }

        public string DeviceType { get; set; }

        public string FWVersion { get; set; }

        public DateTime CreatedAt { get; set; }
    }
}
