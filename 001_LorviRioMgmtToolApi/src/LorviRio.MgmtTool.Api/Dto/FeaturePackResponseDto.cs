namespace LorviRio.MgmtTool.Api.Dto
{
    /// <summary>
    /// Feature-pack and warranty-pack keys available for a device (from FPMgmt)
    /// </summary>
    public class FeaturePackResponseDto
    {
        /// <summary>
        /// The device that the three keys below belong to.
        /// </summary>
        public string DeviceId { get; set; }

        public string FeaturePackKey { get; set; }

        public string FeaturePackResetKey { get; set; }

        public string WarrantyPackKey { get; set; }
    }
}
