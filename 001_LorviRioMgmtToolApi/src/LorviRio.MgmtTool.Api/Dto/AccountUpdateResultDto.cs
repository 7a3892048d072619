/*
 * Returns a new access token and refresh token after an account update.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class AccountUpdateResultDto
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }
    }
}
