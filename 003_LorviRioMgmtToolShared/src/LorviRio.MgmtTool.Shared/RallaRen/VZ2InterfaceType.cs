/*
 * Two byte-backed interface indexes, 0 and 1; Wifi shares value 1 with LAN1.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum VZ2InterfaceType : byte
{
    LAN0,
    LAN1,
    LAN = LAN0,
    VZ2_cornet_primary_lan = LAN0,
    VZ2_corenet_secondary_lan = LAN1,
    Wifi = LAN1
}
