/*
 * Versions None 0, VZ1 1, CB 2 and VZ2 3; V2 and RallaRen3 equal CB, and IPC is 4.
 */
namespace LorviRio.MgmtTool.Dal.Enums;

public enum RallaRenVersion
{
    None,
    VZ1,
    CB,
    VZ2,
    V2 = CB,
    RallaRen3 = CB,
    IPC = VZ2 + 1
}
