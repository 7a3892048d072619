/*
 * Byte-backed standby modes 0 to 3; Basic equals Standby and ConfigurationAssistantOff equals
 * Deep.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum VZ2StandbyMode : byte
{
    Standby,
    Deep_WOL,
    Deep,
    HdmiPassThrough,
    Basic = Standby,
    ConfigurationAssistantOff = Deep
}
