namespace LorviRio.MgmtTool.Api.Dto
{
    /// <summary>
    /// Firmware update of the devices in DeviceIds, or of the device connected to them (VZ)
    /// </summary>
    public class FirmwareActionPayloadDto : PayloadBaseDto
    {
        public FWVersionDto FirmwareVersion { get; set; }
        public DeviceDto ConnectedDevice { get; set; }

        public override string GetEventLogInfo()
        {
            return FirmwareVersion?.Version ?? "";
        }
    }
}
