/*
 * Returns the application settings that are in effect after an update: the app name, the HTTP and
 * HTTPS ports, the SSL and IIS hosting flags, the feature flags, the email provider and user
 * provisioning types, and whether a restart is required.
 */
using LorviRio.MgmtTool.Dal.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class ApplicationSettingsUpdateResultDto
    {
        public string AppName { get; set; }

        public int HostingPort { get; set; }

        public int HostingPortHttps { get; set; }

        public bool SSLHosting { get; set; }

        public bool IISHosting { get; set; }

        public bool ManagementHubEnabled { get; set; }

        public bool StateTransitionLogging { get; set; }

        public bool RestartRequired { get; set; }

        public EmailProviderType EmailProviderType { get; set; }

        public UserProvisioningType UserProvisioningType { get; set; }
    }
}
