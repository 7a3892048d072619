/*
 * Settings template listing entry: its id and name, the device type by id and by name, a firmware
 * version and a creation time.
 */
using System;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class SettingsTemplateDto
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int DeviceTypeId { get; set; }

        public string DeviceType { get; set; }

        public string FWVersion { get; set; }

        public DateTime CreatedAt { get; set; }
    }
}
