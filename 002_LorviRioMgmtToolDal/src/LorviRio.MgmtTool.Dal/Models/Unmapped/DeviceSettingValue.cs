/*
 * Pairs a device setting with a string value. The setting is fixed at construction, while the
 * value can be changed later.
 */
using System.Diagnostics;

namespace LorviRio.MgmtTool.Dal.Models.Unmapped
{

    [DebuggerDisplay("{Setting.Key, nq}, {Value, nq}, {Setting.Source, nq}")]
    public class DeviceSettingValue
    {
        public DeviceSettingValue(DeviceSetting setting, string value)
        {
            Setting = setting;
            Value = value;
        }
        public DeviceSetting Setting { get; private set; }
        public string Value { get; set; }
    }
}
