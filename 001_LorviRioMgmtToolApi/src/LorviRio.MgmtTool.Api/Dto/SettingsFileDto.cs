/*
 * Stored settings backup of a device: its creation time, firmware version, optional feature pack
 * and file path.
 */
using System;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class SettingsFileDto
    {
        public string DeviceId { get; set; }

        public DateTime Created { get; set; }

        public string FWVersion { get; set; }

        public CBFeaturePack? FeaturePack { get; set; }

        public string Path { get; set; }
    }
}
