/*
 * Pairs a model with its firmware file in the latest-firmware response.
 */
namespace LorviRio.MgmtTool.Shared.FPMgmt.Model;

public class ApiLatestFirmwareInfo
{
    public string Model { get; set; }
    public ApiFirmwareInfo FirmwareFile { get; set; }
}
