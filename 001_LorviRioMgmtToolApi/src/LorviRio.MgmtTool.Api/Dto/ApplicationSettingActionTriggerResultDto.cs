/*
 * Reports whether a triggered action succeeded, plus a message key.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class ApplicationSettingActionTriggerResultDto
    {
        public bool Success { get; set; }

        public string MessageKey { get; set; }
    }
}
