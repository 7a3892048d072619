/*
 * Flags for device actions. RegionalSettings is an alias that shares bit value 1.
 */
using System;

namespace LorviRio.MgmtTool.Dal.Shared.Enums;

[Flags]
public enum DeviceActionRequirement
{
    None = 0,
    SetRegionalSettings = 1,
    RegionalSettings = SetRegionalSettings,
}
