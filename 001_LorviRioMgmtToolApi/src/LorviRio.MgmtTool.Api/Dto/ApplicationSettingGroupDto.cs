/*
 * Describes one node in a recursive tree of setting groups. Groups and Items start as empty lists,
 * so a new instance can be added to at once, while Actions and Visibility start as null.
 */
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class ApplicationSettingGroupDto
    {
        public string Title { get; set; }

        public string GroupName { get; set; }

        public ApplicationSettingVisibilityDto Visibility { get; set; }

        public ApplicationSettingGroupActionDto[] Actions { get; set; }

        public List<ApplicationSettingGroupDto> Groups { get; set; } = new();

        public List<ApplicationSettingItemDto> Items { get; set; } = new();
    }
}
