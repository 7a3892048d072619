/*
 * Reads, validates and saves the application settings, and runs a test of the mail setup for a
 * signed-in user. GET builds the settings DTO from the stored configuration for the effective
 * license type. PUT loads the stored settings, merges the posted groups into them, and rejects
 * combinations whose mail or user provisioning settings are incomplete. Only after those checks
 * does PUT write the settings back and report whether a restart is needed. POST trigger handles
 * the system email test: it either checks the SendGrid status endpoint or sends a real mail to the
 * caller. Failures map to 400 or 500 with an API response code.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Helpers.Log;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.Email;
using LorviRio.MgmtTool.Api.Services.Licensing;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Shared;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Enums;
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Shared.Interfaces;

namespace LorviRio.MgmtTool.Api.Controllers
{
    /// <summary>
    /// Class-level attribute, so every action here needs an authenticated user; the email test also
    /// relies on this to find its recipient through GetUserAsync(User).
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class ApplicationSettingsController : MtBaseController
    {
        /// <summary>
        /// Obtained by invoking the resolver delegate in the constructor, so each controller
        /// instance holds one client for whichever provider the resolver picks at that time.
        /// </summary>
        private readonly IEmailClient _emailClient;
        private readonly UserManager<ApplicationUser> _userManager;
        /// <summary>
        /// Unwrapped from the snapshot once per controller instance. The email test branches on its
        /// ProviderType, so the test reflects the configuration loaded for this request.
        /// </summary>
        private readonly MailServerConfig _mailServerConfig;
        /// <summary>
        /// Used only in the email test, to resolve ICommunicationFactory from a newly created
        /// scope.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILicenseProvider _licenseProvider;


        public ApplicationSettingsController(
            EmailClientResolver emailClientResolver,
            UserManager<ApplicationUser> userManager,
            IServiceScopeFactory scopeFactory,
            IOptionsSnapshot<MailServerConfig> mailServerConfig,
            ILicenseProvider licenseProvider,
            Microsoft.Extensions.Logging.ILogger<ApplicationSettingsController> logger)
            : base(logger)
        {
            _emailClient = emailClientResolver();
            _userManager = userManager;
            _mailServerConfig = mailServerConfig.Value;
            _scopeFactory = scopeFactory;
            _licenseProvider = licenseProvider;
        }

        [HttpGet]
        public ActionResult<ApplicationSettingsDto> GetApplicationSettings()
        {
            try
            {
                // The effective license type is handed to ConfigHelper so the DTO is built for
                // that license. Read errors become a 500 with UnexpectedError.
                return Ok(ConfigHelper.GetAppSettingsDto(_licenseProvider.TypeEffective));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read appsettings");
                return StatusCode(StatusCodes.Status500InternalServerError, CreateApiResponse(ApiResponseCode.UnexpectedError));
            }
        }

        [HttpPut]
        public ActionResult<ApplicationSettingsDto> SetApplicationSettings([FromBody] ApplicationSettingsDto settings)
        {
            try
            {
                // Starts from the full stored settings, so groups missing from the request keep
                // their current values.
                var appSettings = ConfigHelper.GetAppSettings();
                var restartRequired = false;
                // Updates appSettings in place with the posted groups and sets restartRequired
                // through ref when a merged value calls for it.
                ConfigHelper.MergeSettingValues(appSettings, settings.Groups, ref restartRequired);

                // Validation runs on the merged result, so a request that changes only one group
                // is still rejected if the stored mail settings are incomplete. Nothing has been
                // written yet, so every early return leaves the stored settings unchanged.
                switch (appSettings.MailServer.ProviderType)
                {
                    case EmailProviderType.Default:
                        // The Default provider is refused while 2FA or the management hub is
                        // enabled. Example: provider Default with Enable2FA true gives 400
                        // EmailSettingRequired.
                        if (appSettings.Hosting.Enable2FA || appSettings.DeviceManagement.UseManagementHub)
                        {
                            return BadRequest(CreateApiResponse(ApiResponseCode.EmailSettingRequired));
                        }
                        break;
                    case EmailProviderType.Smtp:
                        if (!appSettings.MailServer.SmtpSettingsValid)
                        {
                            return BadRequest(CreateApiResponse(ApiResponseCode.EmailSettingInvalid));
                        }
                        break;
                    case EmailProviderType.SendGrid:
                        if (!appSettings.MailServer.SendGridSettingsValid)
                        {
                            return BadRequest(CreateApiResponse(ApiResponseCode.EmailSettingInvalid));
                        }
                        break;
                    case EmailProviderType.MicrosoftGraph:
                        if (!appSettings.MailServer.MicrosoftGraphSettingsValid)
                        {
                            return BadRequest(CreateApiResponse(ApiResponseCode.EmailSettingInvalid));
                        }
                        break;

                    // Any other provider value passes without a check.
                    default:
                        break;
                }

                // Only LDAP and AAD are checked; any other provisioning type passes, because this
                // switch has no default.
                switch (appSettings.UserProvisioning.ProvisioningType)
                {
                    case UserProvisioningType.LDAP:
                        {
                            if (!appSettings.UserProvisioning.ADSettingsValid)
                            {
                                return BadRequest(CreateApiResponse(ApiResponseCode.UserProvisioningSettingsInvalid));
                            }
                            break;
                        }

                    case UserProvisioningType.AAD:
                        {
                            if (!appSettings.UserProvisioning.AADSettingsValid)
                            {
                                return BadRequest(CreateApiResponse(ApiResponseCode.UserProvisioningSettingsInvalid));
                            }
                            break;
                        }
                }

                // Persisting happens only after all checks pass. The controller logger is wrapped
                // in SimpleLogger for ConfigHelper.
                var success = ConfigHelper.SetAppSettings(appSettings, new SimpleLogger(_logger));

                // Echoes the saved values plus the restart flag from the merge, so the client can
                // tell whether new ports, HTTPS or other values need a restart to take effect.
                // IISHosting comes from the running environment, not from the settings.
                if (success)
                {
                    return Ok(new ApplicationSettingsUpdateResultDto
                    {
                        AppName = appSettings.Hosting.AppName,
                        HostingPort = appSettings.Hosting.Port,
                        HostingPortHttps = appSettings.Hosting.HttpsPort,
                        ManagementHubEnabled = appSettings.DeviceManagement.UseManagementHub,
                        SSLHosting = appSettings.Hosting.UseHttps,
                        IISHosting = EnvironmentHelper.IISHosted,
                        StateTransitionLogging = appSettings.EventLog.LogStateTransitions,
                        EmailProviderType = appSettings.MailServer.ProviderType,
                        UserProvisioningType = appSettings.UserProvisioning.ProvisioningType,
                        RestartRequired = restartRequired
                    });
                }

                // SetAppSettings returning false maps to PersistenceError, the same code the catch
                // uses.
                return StatusCode(StatusCodes.Status500InternalServerError, CreateApiResponse(ApiResponseCode.PersistenceError));
            }
            catch (Exception ex)
            {
                // Exceptions from loading or merging are also reported as PersistenceError, not
                // UnexpectedError.
                _logger.LogError(ex, "Failed to update appsettings");
                return StatusCode(StatusCodes.Status500InternalServerError, CreateApiResponse(ApiResponseCode.PersistenceError));
            }
        }

        [HttpPost("trigger")]
        public async Task<ActionResult<ApplicationSettingActionTriggerResultDto>> TriggerSettingsAction([FromBody] ApplicationSettingActionTriggerDto trigger, CancellationToken cancellationToken)
        {
            try
            {
                // Only SystemEmailTest is handled; any other action falls out of the switch to the
                // 500 below. A null body throws here and is caught, which is why the log message
                // uses trigger?.Action.
                switch (trigger.Action)
                {
                    case AppSettingAction.SystemEmailTest:
                        // With the Default provider no mail is sent; the test only reads the
                        // status document at SendGridStatusURL.
                        if (_mailServerConfig.ProviderType == EmailProviderType.Default)
                        {
                            var httpFactory = _scopeFactory.CreateScope().ServiceProvider.GetRequiredService<ICommunicationFactory>();
                            var httpClient = httpFactory.CreateHttpClient();
                            var response = await httpClient.GetFromJsonAsync<SendGridStatusResponse>(_mailServerConfig.SendGridStatusURL, cancellationToken);
                            // Success requires the indicator to be exactly "none". The description
                            // is passed back unchanged as MessageKey.
                            var success = response.Status.Indicator == "none";
                            _logger.LogInformation("Testing SendGrid Api-status completed: " + response.Status.Description);

                            return Ok(new ApplicationSettingActionTriggerResultDto
                            {
                                Success = success,
                                MessageKey = response.Status.Description
                            });
                        }
                        else
                        {
                            // Other providers send a real test message through the resolved client
                            // to the current user's email address. A false result is logged as a
                            // warning and still returned as 200 with Success false.
                            var user = await _userManager.GetUserAsync(User);
                            var success = await _emailClient.SendEmailAsync(user.Email, "vSolution Link Pro - Test", "This email was sent to your account for testing purposes.");
                            if (success)
                            {
                                _logger.LogInformation($"Testing-email sent to {user.Email} successfully");
                            }
                            else
                            {
                                _logger.LogWarning($"Failed to send a testing-email to {user.Email}");
                            }

                            return Ok(new ApplicationSettingActionTriggerResultDto
                            {
                                Success = success,
                                MessageKey = success ? "EmailSendSuccess" : "EmailSendError"
                            });
                        }
                }

                return StatusCode(StatusCodes.Status500InternalServerError, CreateApiResponse(ApiResponseCode.UnexpectedError));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to trigger appsettings-action <{trigger?.Action}>");
                return StatusCode(StatusCodes.Status500InternalServerError, CreateApiResponse(ApiResponseCode.UnexpectedError));
            }
        }

        /// <summary>
        /// Shapes for the JSON read from the status endpoint. Only Status.Indicator and
        /// Status.Description are bound; any other properties in the response are ignored by the
        /// deserializer.
        /// </summary>
        internal class SendGridStatusResponse
        {
            public SendGridStatus Status { get; set; }
        }

        internal class SendGridStatus
        {
            public string Indicator { get; set; }
            public string Description { get; set; }
        }
    }
}
