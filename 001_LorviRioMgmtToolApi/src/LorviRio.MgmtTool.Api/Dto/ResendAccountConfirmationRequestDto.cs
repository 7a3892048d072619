/*
 * Request to resend an account confirmation; the email is required, and the redirect origin is
 * optional.
 */
using System.ComponentModel.DataAnnotations;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class ResendAccountConfirmationRequestDto
    {
        [Required]
        public string Email { get; set; }

        public string RedirectOrigin { get; set; }
    }
}
