/*
 * Returns the tokens and email after a login, plus flags for account confirmation and two-factor
 * authentication.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class AuthResultDto
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public string Email { get; set; }

        public bool AccountConfirmationRequired { get; set; }

        public bool TwoFactorAuthRequired { get; set; }
    }
}
