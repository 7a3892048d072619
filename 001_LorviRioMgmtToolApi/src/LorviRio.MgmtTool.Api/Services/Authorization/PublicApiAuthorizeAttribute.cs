using Microsoft.AspNetCore.Authorization;

namespace LorviRio.MgmtTool.Api.Services.Authorization;

/// <summary>
/// Public API: callable with a token of the OAuth client-credentials flow (api/oauth/token)
/// </summary>
public class PublicApiAuthorizeAttribute : AuthorizeAttribute
{
    public PublicApiAuthorizeAttribute()
    {
        Policy = AuthorizationPolicies.CLIENT_CREDENTIALS_AUTHORIZATION;
    }
}
