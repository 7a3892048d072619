/*
 * Reads cached device settings in two ways: by an optional array of group types, or by device
 * type, firmware, feature pack and model. It also returns the settings group tree and the flat
 * group list.
 */
using System.Collections.Generic;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Interfaces;

public interface IDeviceSettingsCache {
    List<DeviceSetting> GetDeviceSettings(DeviceSettingsGroupType[] types = null);
    public List<DeviceSetting> GetDeviceSettings(int deviceTypeId, string fw, CBFeaturePack featurePack, string model);
    public DeviceSettingsGroup GetSettingsTree();
    public List<DeviceSettingsGroup> GetSettingsGroups();
}
