/*
 * Password-reset request: the user name is required, and the redirect origin may be null.
 */
using System.ComponentModel.DataAnnotations;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class PasswordResetRequestDto
    {
        [Required]
        public string UserName { get; set; }

        public string RedirectOrigin { get; set; }
    }
}
