using LorviRio.MgmtTool.Api.Dto;

namespace LorviRio.MgmtTool.Api.Services.TaskScheduler.Payload;

/// <summary>
/// Payload of a task (and of the action) that applies a settings template to devices
/// </summary>
public class UploadSettingsTemplatePayload : PayloadBaseDto
{
    public int SettingsTemplateId { get; set; }

    public override string GetEventLogInfo()
    {
        return $"Template {SettingsTemplateId}";
    }
}
