/*
 * Defines a byte-backed PIN status whose only value, PinEnabled, is 1.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen
{
    public enum CBPINStatusLocal : byte
    {
        PinEnabled = 1
    }
}
