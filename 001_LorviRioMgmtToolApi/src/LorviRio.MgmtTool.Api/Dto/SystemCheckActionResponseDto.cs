/*
 * Outcome of a system-check action: a success flag and a message.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class SystemCheckActionResponseDto
    {
        public bool Success { get; set; }

        public string Message { get; set; }
    }
}
