/*
 * Multipart upload form that carries only a settings template file.
 */
using Microsoft.AspNetCore.Http;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class SettingsTemplateUploadDto
    {
        public IFormFile File { get; set; }
    }
}
