/*
 * Response body that returns only the size of an uploaded file.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class FileUploadResponseDto
    {
        public long FileSize { get; set; }
    }
}
