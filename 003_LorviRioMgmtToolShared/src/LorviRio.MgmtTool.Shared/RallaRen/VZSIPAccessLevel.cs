/*
 * Byte-backed access states 0 to 3; Full aliases NotActive (1) and Undefined is 3.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum VZSIPAccessLevel : byte
{
    ActiveForSomeDevice,
    NotActive,
    ActiveForCurrentDevice,
    Full = NotActive,
    Undefined = 3
}
