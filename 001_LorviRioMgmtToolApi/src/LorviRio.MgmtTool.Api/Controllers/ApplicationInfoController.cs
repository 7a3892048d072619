/*
 * Serves a hidden GET endpoint at api/ApplicationInfo that reports how the backend is set up. It
 * builds one ApplicationInfoDto from several configuration snapshots, the detected hosting
 * platform, a hardware ID and the license provider's state. Any exception raised while building it
 * is logged and turned into a bare 500 response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Services.Licensing;
using LorviRio.MgmtTool.Shared;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Helpers;

namespace LorviRio.MgmtTool.Api.Controllers
{
    /// <summary>
    /// Provides backend-related information
    /// </summary>
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class ApplicationInfoController : MtBaseController
    {
        /// <summary>
        /// IOptionsSnapshot values are computed once per request scope, so each request sees the
        /// configuration as it stood when that request first read it, including any reloads.
        /// </summary>
        private readonly IOptionsSnapshot<HostingConfig> _hostingConfigOptions;
        private readonly IOptionsSnapshot<ConnectionStringsConfig> _connectionStringConfigOptions;
        private readonly IOptionsSnapshot<DeviceManagementConfig> _deviceManagementConfigOptions;
        private readonly IOptionsSnapshot<EventLogConfig> _eventLogConfigOptions;
        private readonly IOptionsSnapshot<MailServerConfig> _mailServerConfigOptions;
        private readonly IOptionsSnapshot<UserProvisioningConfig> _userProvisioningConfigOptions;
        /// <summary>
        /// Supplies the license fields copied into the nested LicenseInfoDto: key, type, status,
        /// expiry date, expired flag and revalidation flag.
        /// </summary>
        private readonly ILicenseProvider _licenseProvider;


        /// <summary>
        /// Only stores the injected dependencies. The logger goes to the base class, which provides
        /// the _logger used in the catch block below.
        /// </summary>
        public ApplicationInfoController(
            Microsoft.Extensions.Logging.ILogger<ApplicationInfoController> logger,
            IOptionsSnapshot<HostingConfig> hostingConfigOptions,
            IOptionsSnapshot<ConnectionStringsConfig> connectionStringConfigOptions,
            IOptionsSnapshot<DeviceManagementConfig> deviceManagementConfigOptions,
            IOptionsSnapshot<EventLogConfig> eventLogConfigOptions,
            IOptionsSnapshot<MailServerConfig> mailServerConfigOptions,
            IOptionsSnapshot<UserProvisioningConfig> userProvisioningConfigOptions,
            ILicenseProvider licenseProvider)
            : base(logger)
        {
            _hostingConfigOptions = hostingConfigOptions;
            _connectionStringConfigOptions = connectionStringConfigOptions;
            _deviceManagementConfigOptions = deviceManagementConfigOptions;
            _eventLogConfigOptions = eventLogConfigOptions;
            _mailServerConfigOptions = mailServerConfigOptions;
            _userProvisioningConfigOptions = userProvisioningConfigOptions;
            _licenseProvider = licenseProvider;
        }

        /// <summary>
        /// Retrieves backend-related information
        /// </summary>
        /// <returns>Returns <see cref="ApplicationInfoDto"/></returns>
        [HttpGet]
        public ActionResult<ApplicationInfoDto> GetApplicationInfo()
        {
            try
            {
                // The string match is exact and case-sensitive, so only "macos" and "linux" get
                // their own types. Any other platform value falls to the default arm, which uses
                // IISHosted to choose between the two Windows types. For example, Platform
                // "windows" with IISHosted false gives WindowsService.
                var hostingType = EnvironmentHelper.Platform switch
                {
                    "macos" => Enums.HostingType.MacOS,
                    "linux" => Enums.HostingType.Linux,
                    _ => EnvironmentHelper.IISHosted ? Enums.HostingType.IIS : Enums.HostingType.WindowsService
                };
                // Read once and reused for the provisioning type and the three AAD fields.
                var userProvisioningConfig = _userProvisioningConfigOptions.Value;
                Dal.Shared.Enums.UserProvisioningType userProvisioningType = userProvisioningConfig.ProvisioningType;

                // Every option value, the hardware ID and each license property is read fresh on
                // each call. A throw from any of them skips the response and goes to the catch
                // block.
                return Ok(new ApplicationInfoDto
                {
                    AppName = _hostingConfigOptions.Value.AppName,
                    Storage = _connectionStringConfigOptions.Value.StorageType,
                    Hosting = hostingType,
                    ManagementHubEnabled = _deviceManagementConfigOptions.Value.UseManagementHub,
                    StateTransitionLogging = _eventLogConfigOptions.Value.LogStateTransitions,
                    EmailProviderType = _mailServerConfigOptions.Value.ProviderType,
                    UserProvisioningType = userProvisioningType,
                    AADTenant = userProvisioningConfig.AADTenant,
                    AADClientId = userProvisioningConfig.AADClientId,
                    AADRedirectUrl = userProvisioningConfig.AADRedirectUrl,
                    HardwareId = HardwareUtils.GetHardwareId(),
                    License = new LicenseInfoDto
                    {
                        Key = _licenseProvider.LicenseKey,
                        Type = _licenseProvider.Type,
                        Status = _licenseProvider.Status,
                        ValidUntil = _licenseProvider.ValidUntil,
                        Expired = _licenseProvider.Expired,
                        RevalidationRequired = _licenseProvider.RevalidationRequired
                    }
                });
            }
            catch (Exception ex)
            {
                // Logs the full exception on the server side only.
                _logger.LogError(ex, "Failed to retrieve application-info");
                // Returns status 500 with no body, so no exception details reach the caller.
                return StatusCode(StatusCodes.Status500InternalServerError);
            }
        }
    }
}
