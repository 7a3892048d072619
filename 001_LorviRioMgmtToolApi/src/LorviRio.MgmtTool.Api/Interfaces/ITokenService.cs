/*
 * Declares token creation for an ApplicationUser (access and refresh, both async),
 * client-credentials tokens, and reading claims back from an expired token.
 */
using System.Security.Claims;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Api.Dto.Public;

namespace LorviRio.MgmtTool.Api.Interfaces;

public interface ITokenService
{
    Task<string> GenerateAccessToken(ApplicationUser user, bool isStrongPasswordSet = false);
    Task<string> GenerateRefreshToken(ApplicationUser user);
    /// <summary>
    /// expirationLifetimeSeconds defaults to 3600, that is one hour.
    /// </summary>
    OauthTokenResponse GenerateClientCredentialsToken(int expirationLifetimeSeconds = 3600);

    ClaimsPrincipal GetPrincipalFromExpiredToken(string token);
}
