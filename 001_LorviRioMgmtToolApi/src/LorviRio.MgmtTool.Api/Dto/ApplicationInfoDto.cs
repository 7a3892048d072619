/*
 * Reports application-wide information in one object: the app name, hosting and storage types,
 * feature flags, the email provider and user provisioning types, three AAD-prefixed strings, a
 * hardware id and the license details.
 */
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Dal.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class ApplicationInfoDto
    {
        public string AppName { get; set; }

        public HostingType Hosting { get; set; }

        public StorageType Storage { get; set; }

        public bool ManagementHubEnabled { get; set; }

        public bool StateTransitionLogging { get; set; }

        public EmailProviderType EmailProviderType { get; set; }

        public UserProvisioningType UserProvisioningType { get; set; }

        public string AADTenant { get; set; }

        public string AADClientId { get; set; }

        public string AADRedirectUrl { get; set; }

        public string HardwareId { get; set; }

        public LicenseInfoDto License { get; set; }
    }
}
