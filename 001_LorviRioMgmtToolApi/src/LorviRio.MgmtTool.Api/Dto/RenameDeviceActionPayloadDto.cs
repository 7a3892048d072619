/*
 * Rename action body whose event-log text is the new name, or empty if the name is null.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class RenameDeviceActionPayloadDto : PayloadBaseDto
    {
        public string NewName { get; set; }

        public bool AwaitRestartAsync { get; set; }

        public override string GetEventLogInfo()
        {
            return NewName ?? "";
        }
    }
}
