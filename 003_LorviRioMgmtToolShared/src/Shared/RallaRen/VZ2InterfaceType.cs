namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum VZ2InterfaceType : byte
{
    LAN0,
    LAN1
}
