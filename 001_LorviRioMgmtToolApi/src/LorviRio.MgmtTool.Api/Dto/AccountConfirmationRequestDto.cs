/*
 * Pairs an email address with a token for account confirmation.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class AccountConfirmationRequestDto
    {
        public string Email { get; set; }

        public string Token { get; set; }
    }
}
