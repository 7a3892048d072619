/*
 * JSON shape for firmware version data: a top-level "cynap" object with version, build number,
 * stage, model and the Rauc_supported flag.
 */
using System.Text.Json.Serialization;

namespace LorviRio.MgmtTool.Shared.RallaRen.Results
{
    public class FwVersionInfo
    {
        public string Version { get; set; }
        public string Buildnumber { get; set; }
        public string Stage { get; set; }
        public string Model { get; set; }
        public bool Rauc_supported { get; set; }

    }

    public class FwVersionInfoContainer
    {
        [JsonPropertyName("cynap")]
        public FwVersionInfo Cynap { get; set; }
    }
}
