/*
 * Bit flags that can be combined, so Image|Auth is 9; RS232Transparent is the same bit as Control.
 */
using System;

namespace LorviRio.MgmtTool.Shared.RallaRen;

[Flags]
public enum VZEthernetModeFlags
{
    Off = 0,
    Image = 1,
    Control = 2,
    FWUpdate=4,
    Auth = 8,
    RS232Transparent = Control
}
