/*
 * Byte-backed power request: 0 off, 1 on, 2 toggle, plus two alias names.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum VZPowerParam : byte
{
    Off = 0,
    On,
    Toggle,
    PowerOff = Off,
    PowerToggle = Toggle
}
