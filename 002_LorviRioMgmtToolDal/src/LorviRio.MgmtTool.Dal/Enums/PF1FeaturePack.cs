/*
 * Feature pack bit flags held in a uint, so a device's packs combine with bitwise OR into one
 * 32-bit value.
 */
namespace LorviRio.MgmtTool.Dal.Enums;

[Flags]
public enum PF1FeaturePack : uint
{
    None			= 0x00000000,
    /// <summary>
    /// These eight flags fill the top byte; WLAN at 0x80000000 exceeds int.MaxValue, which is why
    /// the enum is uint.
    /// </summary>
    FPS60			= 0x01000000,
    Fading			= 0x02000000,
    USBHost			= 0x04000000,
    InternalMemory	= 0x08000000,
    IRRemote		= 0x10000000,
    PIP				= 0x20000000,
    Streaming		= 0x40000000,
    WLAN			= 0x80000000,
    /// <summary>
    /// These three sit in bits 16 to 18, and bits 0 to 15 and 19 to 23 are left unused.
    /// </summary>
    NetSource		= 0x00010000,
    Demo			= 0x00020000,
    Security		= 0x00040000
}
