/*
 * Exposes the HTTP endpoints that sign users in and keep their sessions going: password login for
 * local and directory-provisioned users, an optional second step by emailed code, account
 * confirmation, password reset and access-token refresh. Users are looked up through the Identity
 * UserManager, either by exact user name or by email ignoring case. The login, 2FA and refresh
 * endpoints each end with the same pair of token-service calls, one for an access token and one
 * for a refresh token. The refresh endpoint compares the request with the refresh token and expiry
 * held on the user record.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Dto;
using Microsoft.IdentityModel.Tokens;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared;
using Microsoft.Extensions.Configuration;
using LorviRio.MgmtTool.Shared.Configuration;
using System;
using LorviRio.MgmtTool.Api.Services.Licensing;
using LorviRio.MgmtTool.Api.Extensions;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Api.Services.AD;
using LorviRio.MgmtTool.Api.Enums;

namespace LorviRio.MgmtTool.Api.Controllers;

[Route("api/[controller]")]
[ApiExplorerSettings(IgnoreApi = true)]
public class AuthController : MtBaseController
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly JwtIssuerOptions _jwtOptions;
    private readonly HostingConfig _hostingConfig;
    private readonly SignInManager<ApplicationUser> _signInManager;
    private readonly RoleManager<ApplicationRole> _roleManager;
    private readonly ITokenService _tokenService;
    private readonly IAuthService _authService;
    /// <summary>
    /// Can be null: it is resolved optionally in the constructor, and each use below checks for
    /// null before calling it.
    /// </summary>
    private readonly IAdAuthService _adAuthService;
    private readonly ILicenseProvider _licenseProvider;
    private readonly IOptions<UserProvisioningConfig> _userProvConfig;
    /// <summary>
    /// Used by auto-login to detect whether the built-in account still has its default password.
    /// </summary>
    private const string ADMIN_USER_NAME = "admin";
    private const string ADMIN_USER_DEFAULT_PWD = "admin";

    public AuthController(
        UserManager<ApplicationUser> userManager,
        IOptions<JwtIssuerOptions> jwtOptions,
        IOptionsSnapshot<HostingConfig> hostingConfigSnapshot,
        SignInManager<ApplicationUser> signInManager,
        RoleManager<ApplicationRole> roleManager,
        ITokenService tokenService,
        IAuthService authService,
        ILicenseProvider licenseProvider,
        ILogger<AuthController> logger,
        IOptions<UserProvisioningConfig> userProvConfig,
        IServiceProvider serviceProvider) : base(logger)
    {
        _userManager = userManager;
        _signInManager = signInManager;
        _roleManager = roleManager;
        _jwtOptions = jwtOptions.Value;
        // IOptionsSnapshot supplies values computed per request, so a change to hosting settings,
        // such as the 2FA switch, is picked up without a restart.
        _hostingConfig = hostingConfigSnapshot.Value;
        _tokenService = tokenService;
        _authService = authService;
        _licenseProvider = licenseProvider;
        _userProvConfig = userProvConfig;
        // GetService returns null when no implementation is registered, which turns off the
        // directory registration and login branches instead of failing construction.
        _adAuthService = serviceProvider.GetService<IAdAuthService>();
    }

    /// <summary>
    /// Exact comparison as translated by the query provider; yields null when no user has that
    /// name.
    /// </summary>
    private async Task<ApplicationUser> FindUserByNameAsync(string userName) =>
        await _userManager.Users.FirstOrDefaultAsync(usr => usr.UserName == userName);

    /// <summary>
    /// Both sides are lowercased, so input in mixed case still matches a stored lower-case address;
    /// yields null when none matches.
    /// </summary>
    private async Task<ApplicationUser> FindUserByEmailAsync(string email) =>
        await _userManager.Users.FirstOrDefaultAsync(usr => usr.Email.ToLower() == email.ToLower());

    [HttpGet("auto-login")]
    [ProducesResponseType(typeof(AuthResultDto), 200)]
    public async Task<IActionResult> TryAutoLogin()
    {
        // Three outcomes: no admin account gives 400, an admin still on the default password gives
        // 200 with an access token and no refresh token, and any other admin state gives an empty
        // 200.
        var user = await FindUserByNameAsync(ADMIN_USER_NAME);
        if (user == null)
        {
            return BadRequest();
        }
        if (user != null && await _userManager.CheckPasswordAsync(user, ADMIN_USER_DEFAULT_PWD))
        {
            // user is in default state (username=admin, password=admin)
            // login should be done automatically

            var result = new AuthResultDto();

            result.AccessToken = await _tokenService.GenerateAccessToken(user, _userManager.IsValidPassword(user, ADMIN_USER_DEFAULT_PWD));

            return Ok(result);
        }
        return Ok();
    }

    [HttpPost("login", Name = "Login")]
    [ProducesResponseType(typeof(AuthResultDto), 200)]
    public async Task<IActionResult> Post([FromBody] LorviRio.MgmtTool.Api.Dto.AuthAttemptDto model)
    {
        // Set true when directory registration below returns a user; the code treats that non-null
        // result as a passed password check, so TryLogin is not called again for that request.
        bool pwCheckedOK = false;

        if (!ModelState.IsValid)
        {
            return BadRequest();
        }
        var user = await FindUserByNameAsync(model.UserName);
        // Registration is attempted only when no local record exists, the configured provisioning
        // type is AD and an AD service is available; otherwise an unknown name falls through to
        // 400.
        if (user == null && _userProvConfig.Value.ProvisioningType == UserProvisioningType.AD && _adAuthService != null)
        {
            // first login of an AD user: registered with the roles of its AD groups
            user = await _adAuthService.TryRegisterAsync(model.UserName, model.Password);
            pwCheckedOK = user != null;
        }
        if (user == null)
        {
            return BadRequest();
        }

        #region Password check
        // check for local user
        if (user.Origin == UserProvisioningType.LOCAL && await _userManager.CheckPasswordAsync(user, model.Password.Trim()))
        {
            // pw for local user ok
            pwCheckedOK = true;
        }
        else 
        {

            // Reached when the user is not local or the local password check failed. Only an
            // AD-origin user under AD provisioning can still pass, either through the registration
            // just done or through TryLogin. A local user with a wrong password ends in the 400
            // below. Local passwords are trimmed before checking, while the AD call receives the
            // password as typed.
            if (_userProvConfig.Value.ProvisioningType == UserProvisioningType.AD &&
                user.Origin == UserProvisioningType.AD && (pwCheckedOK == true || _adAuthService != null && _adAuthService.TryLogin(user, model.Password)))
            {
                // password ok -> ad user authenticated
            
            }
            else
            {
                return BadRequest();
            }
        }
        #endregion

        // With 2FA on, no tokens are issued here. An unconfirmed email is reported first and no
        // code is sent. Otherwise the response carries the email and a flag, and the client must
        // finish through login-2fa.
        if (_hostingConfig.Enable2FA)
        {
            //Check if mail is confirmed
            var isEmailConfirmed = await _userManager.IsEmailConfirmedAsync(user);
            if (!isEmailConfirmed)
            {
                return Ok(new AuthResultDto { Email = user.Email, AccountConfirmationRequired = true });
            }
            //Send twoFactorAuth-Email
            var isInitiated = await _authService.InitTwoFactorAuthFlow(user);
            if (!isInitiated)
            {
                // Failure to start the 2FA flow is reported as an email-sending error with status
                // 500.
                return StatusCode(500, CreateApiResponse(ApiResponseCode.EmailSendError));
            }

            return Ok(new AuthResultDto { Email = user.Email, TwoFactorAuthRequired = true });
        }

        var result = new AuthResultDto();
        // Local users get the result of IsValidPassword on the submitted password as the second
        // argument, while AD users always get true.
        result.AccessToken = await _tokenService.GenerateAccessToken(user, user.Origin == UserProvisioningType.LOCAL ? _userManager.IsValidPassword(user, model.Password) : true );
        result.RefreshToken = await _tokenService.GenerateRefreshToken(user);
        return Ok(result);
    }

    [HttpPost("login-2fa")]
    public async Task<ActionResult<AuthResultDto>> TwoStepVerification([FromBody] TwoFactorDto twoFactorDto)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest();
        }
        // The user is found by the email that the first login step returned, matched ignoring
        // case.
        var user = await FindUserByEmailAsync(twoFactorDto.Email);

        if (user == null)
        {
            return BadRequest();
        }
        // Any verification failure gives a bare 400, with no distinction between a wrong code and
        // an expired one.
        if (!await _authService.VerifyTwoFactorTokenAsync(user, twoFactorDto.Token))
        {
            return BadRequest();
        }

        var result = new AuthResultDto();
        result.AccessToken = await _tokenService.GenerateAccessToken(user, true);
        result.RefreshToken = await _tokenService.GenerateRefreshToken(user);
        return Ok(result);
    }
    [Authorize(Policy = "AADTokenExchange")]
    [HttpPost("aad-login")]
    public async Task<ActionResult<AuthResultDto>> AADLogin([FromBody] AADAuthRequestDto aadAuthRequest)
    {
        // Whatever the body, this method only logs a warning and returns 401, and it runs only for
        // requests that satisfy the AADTokenExchange policy.
        _logger.LogWarning("Received an unexpected AAD login attempt while Licensing / AD / AAD not enabled");
        // Unauthorized, because this endpoint should not be called if AAD is not enabled
        return Unauthorized();
    }

    [HttpPost("resend-confirmation")]
    [ProducesResponseType(200)]
    public async Task<ActionResult<bool>> ResendAccountConfirmation([FromBody] ResendAccountConfirmationRequestDto dto)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest();
        }
        var user = await FindUserByEmailAsync(dto.Email);
        if (user == null)
        {
            return NotFound(CreateApiResponse(ApiResponseCode.UserUnknown));
        }
        // Confirmation applies only to local accounts; others get 404 with
        // UserActionOnlyForLocalUsers.
        if (user.Origin != UserProvisioningType.LOCAL)
        {
            this._logger.LogInformation("{email} AccountConfirmations are only valid for local users", dto.Email);
            return NotFound(CreateApiResponse(ApiResponseCode.UserActionOnlyForLocalUsers));
        }
        // The boolean from the mail service is returned with status 200 even when it is false.
        var emailSent = await _authService.SendAccountConfirmationEmail(user, dto.RedirectOrigin);
        return Ok(emailSent);
    }

    [HttpPost("account-confirmation")]
    [ProducesResponseType(200)]
    public async Task<ActionResult<bool>> AccountConfirmation([FromBody] AccountConfirmationRequestDto dto)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest();
        }
        // Identity's FindByEmailAsync looks up the normalized email rather than the lowercase
        // comparison used elsewhere in this controller.
        var user = await _userManager.FindByEmailAsync(dto.Email);
        if (user == null)
        {
            return NotFound(CreateApiResponse(ApiResponseCode.UserUnknown));
        }
        // A rejected token still returns 200, with false as the body.
        var result = await _authService.VerifyAccountConfirmationToken(user, dto.Token);
        return Ok(result);
    }


    [HttpPost("request-password-reset")]
    [ProducesResponseType(200)]
    public async Task<IActionResult> SendPasswordResetLink([FromBody] PasswordResetRequestDto dto)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest();
        }
        // The order of checks is: user exists, user is local, email is present, mail sent. Each
        // failure returns its own response code.
        var user = await _userManager.FindByNameAsync(dto.UserName);

        if (user == null)
        {
            return NotFound(CreateApiResponse(ApiResponseCode.UserUnknown));
        }
        if (user.Origin != UserProvisioningType.LOCAL)
        {
            this._logger.LogInformation("{username} AccountConfirmations are only valid for local users", dto.UserName);
            return NotFound(CreateApiResponse(ApiResponseCode.UserActionOnlyForLocalUsers));
        }

        // A reset link can only go by mail, so a local user without an address gets 500
        // EmailSendError.
        if (String.IsNullOrEmpty(user.Email))
        {
            this._logger.LogError("SendPasswordResetLink: Email address not set -> Password for user should be '" + user.UserName + "'");
            return StatusCode(500, CreateApiResponse(ApiResponseCode.EmailSendError));
        }

        var emailSent = await _authService.SendResetPasswordEmail(user, dto.RedirectOrigin);
        if (!emailSent)
        {
            return StatusCode(500, CreateApiResponse(ApiResponseCode.EmailSendError));
        }
        return Ok();
    }
    [HttpPost("reset-password")]
    [ProducesResponseType(200)]

    public async Task<IActionResult> ResetPassword([FromBody] ResetPasswordDto dto)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest();
        }
        var user = await _userManager.FindByNameAsync(dto.UserName);
        if (user == null)
        {
            return NotFound(CreateApiResponse(ApiResponseCode.UserUnknown));
        }
        if (user.Origin != UserProvisioningType.LOCAL)
        {
            this._logger.LogInformation("{username} AccountConfirmations are only valid for local users", dto.UserName);
            return NotFound(CreateApiResponse(ApiResponseCode.UserActionOnlyForLocalUsers));
        }
        // Every failure here, including a new password rejected by validators, is reported as
        // TokenExpired.
        var result = await _userManager.ResetPasswordAsync(user, dto.Token, dto.Password);
        if (!result.Succeeded)
        {
            return BadRequest(CreateApiResponse(ApiResponseCode.TokenExpired));
        }
        return Ok();
    }

    [HttpPost("refresh-token")]
    [ProducesResponseType(200)]
    public async Task<ActionResult<RefreshResultDto>> RefreshToken([FromBody] RefreshTokenRequestDto dto)
    {
        // Every step is inside the try, so a thrown exception becomes 500. For example, if the
        // token has no "name" claim, FindFirst returns null and reading Value throws.
        try
        {

            if (!ModelState.IsValid)
            {
                _logger.LogWarning("Automatic token refresh failed. (ModelState invalid)");
                return BadRequest();
            }
            // Reads the claims of the old access token even after it has expired; null means the
            // token could not be read and gives 400.
            var principal = _tokenService.GetPrincipalFromExpiredToken(dto.AccessToken);
            if (principal == null)
            {
                _logger.LogWarning("Automatic token refresh failed. (Invalid access-token)");
                return BadRequest();
            }
            var identity = principal.Identity as ClaimsIdentity;
            var username = identity.FindFirst("name").Value;

            if (string.IsNullOrEmpty(username))
            {
                _logger.LogWarning("Automatic token refresh failed. Couldn't retrieve username from token");
                return BadRequest();
            }
            var user = await FindUserByNameAsync(username);
            if (user == null)
            {
                _logger.LogWarning("Automatic token refresh failed. (User <" + username + "> not found)");
                return BadRequest();
            }
            // Three cases give 401: a refresh token that differs from the stored one, no stored
            // expiry, or an expiry at or before now in UTC. An expiry of exactly the current
            // instant is already rejected because the test is <=.
            if (user.RefreshToken != dto.RefreshToken || user.RefreshTokenExpiryTime == null || user.RefreshTokenExpiryTime <= DateTime.UtcNow)
            {
                _logger.LogWarning("Automatic token refresh failed. (Token expired or already used)");
                return Unauthorized();
            }
            var result = new RefreshResultDto();
            // As in the 2FA path, a successful refresh passes true as the second argument and also
            // issues a new refresh token.
            result.AccessToken = await _tokenService.GenerateAccessToken(user, true);
            result.RefreshToken = await _tokenService.GenerateRefreshToken(user);
            return Ok(result);
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "Automatic token refresh failed");
            return StatusCode(500);
        }
    }
}
