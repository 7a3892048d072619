/*
 * Replace action body: source and target device ids, a firmware version and a feature-pack key.
 * Its event-log text stays empty.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class ReplaceDeviceActionPayloadDto : PayloadBaseDto
    {
        public string DeviceIdSource { get; set; }

        public string DeviceIdTarget { get; set; }

        public string FwVersion { get; set; }

        public string FeaturePackKey { get; set; }
    }
}
