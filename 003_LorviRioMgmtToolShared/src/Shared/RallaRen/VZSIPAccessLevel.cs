namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum VZSIPAccessLevel : byte
{
    ActiveForSomeDevice,
    NotActive,
    ActiveForCurrentDevice
}
