/*
 * Token-refresh request; both the access token and the refresh token are required.
 */
using System.ComponentModel.DataAnnotations;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class RefreshTokenRequestDto
    {
        [Required]
        public string AccessToken { get; set; }

        [Required]
        public string RefreshToken { get; set; }
    }
}
