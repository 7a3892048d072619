/*
 * Wires JWT bearer authentication to the same validation parameters TokenService uses, with claim
 * names kept as written in the token. SignalR requests may carry the token in the query string.
 * The user policies share a builder that requires an authenticated user with a name claim. The
 * client-credentials policy instead requires the grant_type claim that TokenService writes into
 * client tokens. AD services and the user and group sync jobs are registered only when
 * provisioning is AD.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using LorviRio.MgmtTool.Api.Services.AD;
using LorviRio.MgmtTool.Api.Services.Authorization;
using LorviRio.MgmtTool.Api.Services.Jobs;
using LorviRio.MgmtTool.Dal.Shared;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.Authentication;

public static class AuthenticationExtensions
{
    private const string SIGNALR_PATH = "/signalr";

    /// <summary>
    /// JWT bearer authentication (TokenConfig.Secret), the authorization policies and, with AD provisioning, the AD services and sync jobs
    /// </summary>
    public static IServiceCollection AddAuth(this IServiceCollection services, JwtIssuerOptions jwtIssuerOptions, UserProvisioningConfig userProvisioningConfig)
    {
        services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer(options =>
            {
                // With mapping off, claim types stay as TokenService wrote them, so policies can
                // match Claims.Name and the permission claims directly.
                options.MapInboundClaims = false;
                // Lifetime validation is on here, so expired tokens are rejected. Only
                // GetPrincipalFromExpiredToken reads tokens with it off.
                options.TokenValidationParameters = TokenService.CreateValidationParameters(jwtIssuerOptions.Secret, true);
                options.Events = new JwtBearerEvents
                {
                    // SignalR (websockets) sends the token in the query string
                    OnMessageReceived = context =>
                    {
                        var accessToken = context.Request.Query["access_token"];
                        // StartsWithSegments matches "/signalr" and "/signalr/hub" but not
                        // "/signalrx". On other paths a query token is ignored and only the header
                        // counts.
                        if (!string.IsNullOrEmpty(accessToken) && context.HttpContext.Request.Path.StartsWithSegments(SIGNALR_PATH))
                            context.Token = accessToken;
                        return Task.CompletedTask;
                    }
                };
            });

        services.AddAuthorization(options =>
        {
            // policies name their scheme, so they do not depend on the authentication middleware
            options.DefaultPolicy = UserPolicy().Build();
            // The claim must carry the value true, and TokenService writes permission claims only
            // when their value is true.
            options.AddPolicy(AuthorizationPolicies.SYSTEM_ADMINISTRATION, UserPolicy().RequireClaim(Claims.SystemAdministration, "true").Build());
            options.AddPolicy(AuthorizationPolicies.ORGANIZATION_ADMINISTRATION, UserPolicy().RequireClaim(Claims.OrganizationAdministration, "true").Build());
            // This policy does not build on UserPolicy, because client-credentials tokens carry no
            // name claim and would fail it.
            options.AddPolicy(AuthorizationPolicies.CLIENT_CREDENTIALS_AUTHORIZATION, new AuthorizationPolicyBuilder(JwtBearerDefaults.AuthenticationScheme)
                .RequireClaim(TokenService.CLIENT_CREDENTIALS_CLAIM, TokenService.CLIENT_CREDENTIALS_GRANT_TYPE).Build());
            // Same requirements as the default policy, registered under its own name.
            options.AddPolicy(AuthorizationPolicies.AAD_TOKEN_EXCHANGE, UserPolicy().Build());
        });

        // A null provisioning configuration skips the AD registrations.
        if (userProvisioningConfig?.ProvisioningType == UserProvisioningType.AD)
        {
            services.AddScoped<IAdService, AdService>();
            services.AddScoped<IAdLoginService, AdLoginService>();
            services.AddScoped<IAdAuthService, AdAuthService>();
            // Both sync jobs are registered as ICronJob singletons, so a consumer resolving all
            // ICronJob services receives them.
            services.AddSingleton<ICronJob, SyncAdUsersJob>();
            services.AddSingleton<ICronJob, SyncAdGroupsJobs>();
        }

        return services;
    }

    // tokens of signed-in users (client-credentials tokens carry no user name)
    private static AuthorizationPolicyBuilder UserPolicy() =>
        new AuthorizationPolicyBuilder(JwtBearerDefaults.AuthenticationScheme).RequireAuthenticatedUser().RequireClaim(Claims.Name);
}
