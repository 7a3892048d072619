/*
 * Names the application-setting action that should be triggered.
 */
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class ApplicationSettingActionTriggerDto
    {
        public AppSettingAction Action { get; set; }
    }
}
