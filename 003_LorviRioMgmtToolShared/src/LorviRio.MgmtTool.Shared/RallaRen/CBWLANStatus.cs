/*
 * Byte-backed WLAN link states numbered 0 to 4, each name with its own value.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum CBWLANStatus : byte
{
    Disconnected = 0,
    Connected = 1,
    Scanning = 2,
    Authenticating = 3,
    Failed = 4
}
