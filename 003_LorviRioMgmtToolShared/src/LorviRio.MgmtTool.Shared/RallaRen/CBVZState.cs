/*
 * Byte-backed states numbered apart from CBVZMode: 2 here is Standby, but there it is
 * ConnectedWithFullSupport.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum CBVZState : byte
{
    NotConnected = 0,
    ConnectedWithFullSupport = 1,
    Standby = 2
}
