using Microsoft.AspNetCore.Http;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class FWFileUploadDto
    {
        public IFormFile File { get; set; }

        /// <summary>
        /// Expected model of a raucb bundle (optional)
        /// </summary>
        public string Compatibility { get; set; }

        /// <summary>
        /// Expected FWGroup and FWType of a wgz file (optional)
        /// </summary>
        public int? FWGroup { get; set; }
        public int? FWType { get; set; }
    }
}
