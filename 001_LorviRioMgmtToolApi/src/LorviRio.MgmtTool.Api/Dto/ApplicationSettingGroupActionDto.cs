/*
 * Describes one group action: a title, an action value, and its visibility entries.
 */
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class ApplicationSettingGroupActionDto
    {
        public string Title { get; set; }

        public AppSettingAction Action { get; set; }

        public ApplicationSettingVisibilityDto[] Visibility { get; set; }
    }
}
