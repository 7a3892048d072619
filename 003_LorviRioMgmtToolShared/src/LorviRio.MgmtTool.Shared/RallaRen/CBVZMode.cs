/*
 * Byte-backed connection modes numbered 0 to 4, each name with its own value.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum CBVZMode : byte
{
    NotConnected = 0,
    ConnectedWithBasicSupport = 1,
    ConnectedWithFullSupport = 2,
    ConnectedWithFirmwareSupport = 3,
    Standby = 4
}
