/*
 * Byte-backed USB switch with values 0 and 1; None and Usb are aliases of them.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum CBUsbMode : byte
{
    Off = 0,
    On = 1,
    None = Off,
    Usb = On
}
