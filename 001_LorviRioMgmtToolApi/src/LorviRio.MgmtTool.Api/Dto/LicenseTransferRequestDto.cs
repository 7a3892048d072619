/*
 * Request that names the target hardware id of a license transfer; the id is required.
 */
using System.ComponentModel.DataAnnotations;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class LicenseTransferRequestDto
    {
        [Required]
        public string TargetHardwareId { get; set; }
    }
}
