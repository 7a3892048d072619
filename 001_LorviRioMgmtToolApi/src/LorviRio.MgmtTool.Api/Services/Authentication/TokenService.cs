/*
 * Builds and reads the HS256 JWTs signed with the configured secret. Access tokens carry the
 * user's name, id, strong-password flag, roles, granted permission claims and a JSON list of
 * tenant access levels. Client-credentials tokens carry only the grant_type claim. Refresh tokens
 * are random strings stored on the user with an expiry. CreateValidationParameters is shared by
 * API authentication (lifetime checked) and by GetPrincipalFromExpiredToken (lifetime ignored).
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using LorviRio.MgmtTool.Api.Dto.Public;
using LorviRio.MgmtTool.Api.Extensions;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Shared;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Models;

namespace LorviRio.MgmtTool.Api.Services.Authentication;

/// <summary>
/// Issues the JWT access tokens (HMAC-SHA256 with TokenConfig.Secret) and refresh tokens
/// </summary>
public class TokenService : ITokenService
{
    /// <summary>
    /// Claim of a token issued to an OAuth client (grant type client_credentials), see <see cref="GenerateClientCredentialsToken"/>
    /// </summary>
    public const string CLIENT_CREDENTIALS_CLAIM = "grant_type";
    /// <summary>
    /// This is the value the client-credentials authorization policy requires on the grant_type
    /// claim.
    /// </summary>
    public const string CLIENT_CREDENTIALS_GRANT_TYPE = "client_credentials";

    /// <summary>
    /// Access tokens last 30 minutes. Refresh tokens last 7 days, and their expiry is stored on the
    /// user.
    /// </summary>
    private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(7);

    private readonly UserManager<ApplicationUser> _userManager;
    private readonly RoleManager<ApplicationRole> _roleManager;
    private readonly JwtIssuerOptions _jwtOptions;

    public TokenService(UserManager<ApplicationUser> userManager, RoleManager<ApplicationRole> roleManager, IOptions<JwtIssuerOptions> jwtOptions)
    {
        _userManager = userManager;
        _roleManager = roleManager;
        _jwtOptions = jwtOptions.Value;
    }

    /// <summary>
    /// Only the signature (HS256 with the secret) and optionally the lifetime are checked, with one
    /// minute of clock skew. Issuer and audience are not validated. Setting the name and role claim
    /// types lets the principal's name and role checks read the custom claims.
    /// </summary>
    public static TokenValidationParameters CreateValidationParameters(string secret, bool validateLifetime) => new()
    {
        ValidateIssuerSigningKey = true,
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secret)),
        ValidAlgorithms = [SecurityAlgorithms.HmacSha256],
        ValidateIssuer = false,
        ValidateAudience = false,
        ValidateLifetime = validateLifetime,
        ClockSkew = TimeSpan.FromMinutes(1),
        NameClaimType = Claims.Name,
        RoleClaimType = Claims.Role
    };

    /// <summary>
    /// The flag argument is written into the token as the string "true" or "false".
    /// </summary>
    public async Task<string> GenerateAccessToken(ApplicationUser user, bool isStrongPasswordSet = false)
    {
        var claims = new List<Claim>
        {
            new(Claims.Name, user.UserName),
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new(Claims.StrongPassword, isStrongPasswordSet ? "true" : "false")
        };

        var roleClaims = new List<Claim>();
        var tenants = new List<UserTenant>();
        foreach (var roleName in await _userManager.GetRolesAsync(user))
        {
            // Each role is loaded with its tenant links. A role name without a matching role row
            // adds neither a role claim nor tenants.
            var role = await _roleManager.Roles.Include(r => r.ApplicationRoleTenants).FirstOrDefaultAsync(r => r.Name == roleName);
            if (role == null)
                continue;

            claims.Add(new Claim(Claims.Role, role.Name));
            // Claims from all roles are collected first, so the filtering below sees every role's
            // value for each permission.
            roleClaims.AddRange(await _roleManager.GetClaimsAsync(role));
            tenants.AddRange(role.ApplicationRoleTenants.Select(t => new UserTenant { TenantId = t.TenantId, AccessLevel = t.AccessLevel }));
        }

        // permissions are boolean claims; a permission not granted by any role is left out
        claims.AddRange(roleClaims.Prioritize().Where(c => c.Value == "true"));

        // per tenant the highest access of all roles
        var userTenants = tenants.GroupBy(t => t.TenantId).Select(g => g.MaxBy(t => t.AccessLevel)).ToArray();
        // For example, roles granting tenant 3 at access levels 1 and 2 give one entry for tenant
        // 3 with level 2. The list is serialized as a JSON array under the configured claim name.
        claims.Add(new Claim(_jwtOptions.TenantsClaimName, JsonConvert.SerializeObject(userTenants)));

        return WriteToken(claims, AccessTokenLifetime);
    }

    public async Task<string> GenerateRefreshToken(ApplicationUser user)
    {
        // 64 random bytes encode to an 88-character base64 string.
        var refreshToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
        user.RefreshToken = refreshToken;
        // The expiry is set seven days from now in UTC and saved together with the token through
        // UpdateAsync.
        user.RefreshTokenExpiryTime = DateTime.UtcNow.Add(RefreshTokenLifetime);
        await _userManager.UpdateAsync(user);
        return refreshToken;
    }

    /// <summary>
    /// The default lifetime is 3600 seconds, one hour. ExpiresIn reports the same number of seconds
    /// that the token's expiry uses.
    /// </summary>
    public OauthTokenResponse GenerateClientCredentialsToken(int expirationLifetimeSeconds = 3600)
    {
        var claims = new List<Claim> { new(CLIENT_CREDENTIALS_CLAIM, CLIENT_CREDENTIALS_GRANT_TYPE) };
        return new OauthTokenResponse
        {
            AccessToken = WriteToken(claims, TimeSpan.FromSeconds(expirationLifetimeSeconds)),
            ExpiresIn = expirationLifetimeSeconds
        };
    }

    public ClaimsPrincipal GetPrincipalFromExpiredToken(string token)
    {
        try
        {
            var handler = new JwtSecurityTokenHandler { MapInboundClaims = false };
            // Lifetime validation is off, so an expired token still yields its principal, while a
            // wrong signature or algorithm does not.
            return handler.ValidateToken(token, CreateValidationParameters(_jwtOptions.Secret, false), out _);
        }
        catch (Exception)
        {
            // Any validation or parsing failure results in null rather than an exception.
            return null;
        }
    }

    private string WriteToken(IEnumerable<Claim> claims, TimeSpan lifetime)
    {
        var credentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_jwtOptions.Secret)), SecurityAlgorithms.HmacSha256);
        // Validity starts now and ends after the given lifetime. No issuer or audience is written.
        var token = new JwtSecurityToken(claims: claims, notBefore: DateTime.UtcNow, expires: DateTime.UtcNow.Add(lifetime), signingCredentials: credentials);
        return new JwtSecurityTokenHandler().WriteToken(token);
    }
}
