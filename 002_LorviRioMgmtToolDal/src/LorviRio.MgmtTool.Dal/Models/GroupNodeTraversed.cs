/*
 * Callback type that receives a DeviceSettingsGroup and returns a bool.
 */
namespace LorviRio.MgmtTool.Dal.Models;

public delegate bool GroupNodeTraversed(DeviceSettingsGroup group);
