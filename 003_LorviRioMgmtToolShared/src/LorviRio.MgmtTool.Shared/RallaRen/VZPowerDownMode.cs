/*
 * Byte-backed power-down modes; Eco is 3, and Mode2 takes value 2.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum VZPowerDownMode : byte
{
    Normal = 0, Deep = 1, Eco = 3,
    Mode2 = 2
}
