using Microsoft.AspNetCore.Http;

namespace LorviRio.MgmtTool.Api.Dto
{
    /// <summary>
    /// Uploaded list of MAC addresses (Excel) to register devices, optionally for a tenant
    /// </summary>
    public class RegistrationFileUploadDto
    {
        public IFormFile File { get; set; }

        /// <summary>
        /// Null when the devices are registered without a tenant.
        /// </summary>
        public int? TenantId { get; set; }
    }
}
