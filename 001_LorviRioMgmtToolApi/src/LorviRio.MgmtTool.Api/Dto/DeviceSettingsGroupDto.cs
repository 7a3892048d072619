/*
 * Recursive tree of device settings groups, using ChildGroups, with expanded, selected and
 * read-only flags.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class DeviceSettingsGroupDto
    {
        public string Type { get; set; }

        public string Translation { get; set; }

        public DeviceSettingsGroupDto[] ChildGroups { get; set; }

        public bool Expanded { get; set; }

        public bool Selected { get; set; }

        public bool ReadOnly { get; set; }
    }
}
