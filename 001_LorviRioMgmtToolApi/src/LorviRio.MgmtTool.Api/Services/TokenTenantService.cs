/*
 * Reads the caller's tenant access from the claims of the current HTTP request's user. Tenants
 * deserializes the JSON array held in the tenants claim, and VisibleTenantIds derives ids from it.
 * IsUserToken, which also decides ApplyTenantFilter, checks for the claim type named in
 * JwtIssuerOptions. OrganizationManagement only tests that its claim is present.
 */
using System.Linq;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;
using LorviRio.MgmtTool.Dal.Shared.Interfaces;
using System.Collections.Generic;
using System;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Enums;
using LorviRio.MgmtTool.Shared.Models;

namespace LorviRio.MgmtTool.Api.Services;

public class TokenTenantService : ITenantService
{
    private readonly HttpContext _httpContext;
    private readonly ILogger _logger;
    private readonly IWebSocketConnectionManager _webSocketConnectionManager;
    private readonly IOptions<JwtIssuerOptions> _jwtIssuerOptions;

    public TokenTenantService(ILogger<TokenTenantService> logger, IHttpContextAccessor accessor, IWebSocketConnectionManager webSocketConnectionManager, IOptions<JwtIssuerOptions> jwtIssuerOptions)
    {
        // HttpContext is read once, at construction. If it is null, every claim lookup returns
        // false, Tenants is empty and IsUserToken is false.
        _httpContext = accessor.HttpContext;
        _logger = logger;
        _webSocketConnectionManager = webSocketConnectionManager;
        _jwtIssuerOptions = jwtIssuerOptions;
    }

    public bool IsUserToken => _httpContext?.User?.Claims?.Any(x => x.Type == _jwtIssuerOptions.Value.TenantsClaimName) == true;

    private bool TryGetClaim(string name, out Claim claim)
    {
        claim = null;

        try
        {
            var user = _httpContext?.User;
            if (user == null) return false;

            // If Identity is not a ClaimsIdentity, the cast throws. The catch below logs a warning
            // and the method returns false.
            var identity = (ClaimsIdentity)user.Identity;
            if (identity == null) return false;

            // FindFirst returns only the first claim of that type.
            claim = identity.FindFirst(name);
        }
        catch (System.Exception e)
        {
            _logger.LogWarning(e, "Cannot get {name}", name);
        }

        return claim != null;
    }

    public UserTenant[] Tenants
    {
        get
        {
            var claim = default(Claim);
            if (TryGetClaim("tenants", out claim))
                return JsonConvert.DeserializeObject<UserTenant[]>(claim.Value);

            // A missing tenants claim gives an empty array, not null.
            return System.Array.Empty<UserTenant>();
        }
    }
    /// <summary>
    /// Example: tenants 1 (AccessDenied) and 2 give [2] when the filter applies and [1, 2] when it
    /// does not.
    /// </summary>
    public List<int> VisibleTenantIds => ApplyTenantFilter ? Tenants.Where(t => t.AccessLevel != TenantAccessLevel.AccessDenied).Select(t => t.TenantId).ToList() : Tenants.Select(t => t.TenantId).ToList();

    public bool ApplyTenantFilter => IsUserToken;
    public bool OrganizationManagement
    {
        get
        {
            var claim = default(Claim);
            // The result is true whenever the claim exists. Its value is not inspected.
            return TryGetClaim("organizationAdministration", out claim);
        }
    }
}
