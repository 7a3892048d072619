/*
 * Sends the sign-in mails and checks the tokens they carry, using the UserManager's token
 * providers. Two-factor codes use the default email provider for both generation and verification.
 * Confirmation and reset links are built from the caller's redirect origin, or the configured
 * hosting URL when that is empty, with each query value URL-escaped and the whole link
 * HTML-encoded inside the mail. Every mail goes through SendEmail, which refuses users without an
 * email address and prefixes the subject with the app name.
 */
using System.Net;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.Email;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.Authentication;

/// <summary>
/// Mails of the sign-in: two-factor code, account confirmation and password reset (tokens of the <see cref="UserManager{TUser}"/>)
/// </summary>
public class AuthService : IAuthService
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly EmailClientResolver _emailClientResolver;
    /// <summary>
    /// The value is taken once from the snapshot in the constructor, so it stays fixed for the
    /// lifetime of this instance.
    /// </summary>
    private readonly HostingConfig _hostingConfig;
    private readonly ILogger<AuthService> _logger;

    public AuthService(UserManager<ApplicationUser> userManager, EmailClientResolver emailClientResolver,
        IOptionsSnapshot<HostingConfig> hostingConfig, ILogger<AuthService> logger)
    {
        _userManager = userManager;
        _emailClientResolver = emailClientResolver;
        _hostingConfig = hostingConfig.Value;
        _logger = logger;
    }

    public async Task<bool> InitTwoFactorAuthFlow(ApplicationUser user)
    {
        // The code is generated by the default email token provider, and VerifyTwoFactorTokenAsync
        // must use that same provider or verification fails.
        var token = await _userManager.GenerateTwoFactorTokenAsync(user, TokenOptions.DefaultEmailProvider);
        return await SendEmail(user, "Login code", $"Your login code: <b>{token}</b>");
    }

    public async Task<bool> VerifyTwoFactorTokenAsync(ApplicationUser user, string token)
    {
        return await _userManager.VerifyTwoFactorTokenAsync(user, TokenOptions.DefaultEmailProvider, token);
    }

    public async Task<bool> SendAccountConfirmationEmail(ApplicationUser user, string redirectOrigin)
    {
        var token = await _userManager.GenerateEmailConfirmationTokenAsync(user);
        // A null email becomes an empty query value. The token is escaped because it can contain
        // characters such as '+' or '/' that would otherwise be misread in a query string.
        var link = $"{GetOrigin(redirectOrigin)}/account-confirmation?email={Uri.EscapeDataString(user.Email ?? "")}&token={Uri.EscapeDataString(token)}";
        return await SendEmail(user, "Account confirmation", $"Please confirm your account: <a href=\"{WebUtility.HtmlEncode(link)}\">confirm account</a>");
    }

    public async Task<bool> VerifyAccountConfirmationToken(ApplicationUser user, string token)
    {
        // ConfirmEmailAsync validates the token and, on success, marks the email as confirmed.
        // Only the success flag is returned.
        var result = await _userManager.ConfirmEmailAsync(user, token);
        return result.Succeeded;
    }

    public async Task<bool> SendResetPasswordEmail(ApplicationUser user, string redirectOrigin)
    {
        var token = await _userManager.GeneratePasswordResetTokenAsync(user);
        var link = $"{GetOrigin(redirectOrigin)}/reset-password?userName={Uri.EscapeDataString(user.UserName)}&token={Uri.EscapeDataString(token)}";
        return await SendEmail(user, "Password reset", $"To set a new password for <b>{WebUtility.HtmlEncode(user.UserName)}</b> follow this link: <a href=\"{WebUtility.HtmlEncode(link)}\">reset password</a>");
    }

    /// <summary>
    /// Writes the earlier email and confirmed flag back and persists them. The result of
    /// UpdateAsync is not inspected.
    /// </summary>
    public async Task RollbackEmailModifications(ApplicationUser user, string previousEmailAddress, bool previousEmailConfirmed)
    {
        user.Email = previousEmailAddress;
        user.EmailConfirmed = previousEmailConfirmed;
        await _userManager.UpdateAsync(user);
    }

    /// <summary>
    /// An empty redirect origin falls back to the hosting URL. A trailing '/' is trimmed, so
    /// appending "/reset-password" never produces a double slash.
    /// </summary>
    private string GetOrigin(string redirectOrigin) =>
        (string.IsNullOrEmpty(redirectOrigin) ? _hostingConfig.HostingUrl : redirectOrigin)?.TrimEnd('/');

    private async Task<bool> SendEmail(ApplicationUser user, string subject, string message)
    {
        // Without an address nothing is sent and false is returned, so callers see the same
        // outcome as a failed send.
        if (string.IsNullOrEmpty(user.Email))
        {
            _logger.LogWarning("Cannot send '{subject}' to {username}: no email address", subject, user.UserName);
            return false;
        }

        // The resolver is invoked for each mail, so the email client is obtained at send time.
        return await _emailClientResolver().SendEmailAsync(user.Email, $"{_hostingConfig.AppName} - {subject}", message);
    }
}
