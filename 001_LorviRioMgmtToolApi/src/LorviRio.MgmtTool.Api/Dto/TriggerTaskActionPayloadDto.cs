/*
 * Action body that triggers the task given by its id.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class TriggerTaskActionPayloadDto : PayloadBaseDto
    {
        public int TaskId { get; set; }
    }
}
