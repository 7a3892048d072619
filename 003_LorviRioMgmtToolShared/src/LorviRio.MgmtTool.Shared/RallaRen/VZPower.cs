/*
 * Byte-backed power state where every alias maps to either 0 or 1.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum VZPower : byte
{
    Off = 0,
    On = 1,
    PowerOff = Off,
    PowerOn = On,
    Online = On
}
