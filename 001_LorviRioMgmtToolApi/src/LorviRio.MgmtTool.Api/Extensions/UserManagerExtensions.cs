using Microsoft.AspNetCore.Identity;

namespace LorviRio.MgmtTool.Api.Extensions;

public static class UserManagerExtensions
{
    /// <summary>
    /// True if the password meets the password rules (see IdentityConfig), i.e. it is a strong password
    /// </summary>
    public static bool IsValidPassword<TUser>(this UserManager<TUser> userManager, TUser user, string password) where TUser : class
    {
        return userManager.PasswordValidators.All(v => v.ValidateAsync(userManager, user, password).GetAwaiter().GetResult().Succeeded);
    }
}
