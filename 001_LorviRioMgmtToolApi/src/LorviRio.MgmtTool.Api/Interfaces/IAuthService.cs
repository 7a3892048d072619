/*
 * Account security operations on an ApplicationUser: starting and verifying two-factor login,
 * sending confirmation and password-reset emails that take a redirect origin, and verifying
 * confirmation tokens. Email changes are rolled back using the previous address and confirmed
 * flag.
 */
using System.Threading.Tasks;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Interfaces;

public interface IAuthService {
    Task<bool> InitTwoFactorAuthFlow(ApplicationUser user);
    Task<bool> VerifyTwoFactorTokenAsync(ApplicationUser user, string token);
    Task<bool> SendAccountConfirmationEmail(ApplicationUser user, string redirectOrigin);
    Task<bool> VerifyAccountConfirmationToken(ApplicationUser user, string token);
    Task<bool> SendResetPasswordEmail(ApplicationUser user, string redirectOrigin);
    Task RollbackEmailModifications(ApplicationUser user, string previousEmailAddress, bool previousEmailConfirmed);
}
