/*
 * Login credentials; both fields carry [Required] for data-annotation validation.
 */
using System.ComponentModel.DataAnnotations;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class AuthAttemptDto
    {
        [Required]
        public string UserName { get; set; }

        [Required]
        public string Password { get; set; }
    }
}
