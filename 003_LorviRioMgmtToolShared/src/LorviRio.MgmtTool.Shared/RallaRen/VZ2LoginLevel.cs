/*
 * Byte-backed login levels numbered from None (0) to Adjustment (3).
 */
namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum VZ2LoginLevel : byte
{
    None = 0,
    User = 1,
    Admin = 2,
    Adjustment = 3
}
