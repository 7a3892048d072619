/*
 * Response body that holds a single URL string for a web UI.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class GetWebUiResponseDto
    {
        public string Url { get; set; }
    }
}
