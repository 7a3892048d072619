/*
 * Shared shape of the conditional field attributes: a referenced setting type, a comparison value
 * and two flags.
 */
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Dal.Attributes;

public interface IWhenAttribute
{
    DeviceSettingType ReferenceType { get; set; }
    string ReferenceValue { get; set; }
    bool IsEqual { get; set; }
    bool OrConjunction { get; set; }
}
