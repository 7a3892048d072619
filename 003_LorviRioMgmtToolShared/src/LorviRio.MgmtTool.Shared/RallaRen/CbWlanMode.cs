/*
 * Byte-backed WLAN mode where 0 is Off and 1 and 2 pick infrastructure or access point.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum CbWlanMode : byte
{
    Off = 0,
    Infrastructure = 1,
    AccessPoint = 2
}
