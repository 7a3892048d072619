/*
 * Builds the password, lockout and user rules for local users as a fresh IdentityOptions object on
 * each call.
 */
using Microsoft.AspNetCore.Identity;

namespace LorviRio.MgmtTool.Api.Services.Authentication;

/// <summary>
/// Rules for user names, passwords and lockout of the local users
/// </summary>
public static class IdentityConfig
{
    public static IdentityOptions GetIdentityOptions()
    {
        var options = new IdentityOptions();

        // Several users may share one email address.
        options.User.RequireUniqueEmail = false;

        // Together these require, for example, "Abcdef1!": eight characters with a digit, lower
        // and upper case, and a symbol.
        options.Password.RequiredLength = 8;
        options.Password.RequireDigit = true;
        options.Password.RequireLowercase = true;
        options.Password.RequireUppercase = true;
        options.Password.RequireNonAlphanumeric = true;

        options.Lockout.AllowedForNewUsers = true;
        // Five failed attempts lock an account for five minutes, and this also applies to newly
        // created users.
        options.Lockout.MaxFailedAccessAttempts = 5;
        options.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(5);

        return options;
    }
}
