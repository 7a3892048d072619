/*
 * Root of the settings tree, starting with an empty list of groups.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class ApplicationSettingsDto
    {
        public List<ApplicationSettingGroupDto> Groups { get; set; } = new();
    }
}
