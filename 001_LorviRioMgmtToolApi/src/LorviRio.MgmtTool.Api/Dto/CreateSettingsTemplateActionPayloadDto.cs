/*
 * Payload naming a new settings template and the settings it selects.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class CreateSettingsTemplateActionPayloadDto : PayloadBaseDto
    {
        public string Name { get; set; }

        public string[] SelectedSettings { get; set; }

        public override string GetEventLogInfo()
        {
            // A null Name is logged as an empty string.
            return Name ?? "";
        }
    }
}
