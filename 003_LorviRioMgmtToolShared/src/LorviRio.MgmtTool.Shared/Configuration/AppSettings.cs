/*
 * Root object of the settings file, with one property per section. Each section starts as a new
 * instance, so a section missing from the file keeps its class defaults. Sections with
 * AppSettingGroup carry a group label, and the Email group also carries a test action. Sections
 * without a property go into the extension-data dictionary, so they survive a round trip.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviRio.MgmtTool.Dal.Shared.Attributes;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Shared.Configuration;

/// <summary>
/// Content of Data/appsettings.json; the property names are the section names (<see cref="ConfigSectionNames"/>)
/// </summary>
public class AppSettings
{
	public JwtIssuerOptions TokenConfig { get; set; } = new();

	[AppSettingGroup("Hosting")]
	public HostingConfig Hosting { get; set; } = new();

	public DatabaseConfig DatabaseConfig { get; set; } = new();

	[AppSettingGroup("Device management")]
	public DeviceManagementConfig DeviceManagement { get; set; } = new();

	public RallaRenCommunicatorConfig RallaRenCommunicator { get; set; } = new();
	public FirmwareManagementConfig FirmwareManagement { get; set; } = new();
	public SettingsManagementConfig SettingsManagement { get; set; } = new();

	/// <summary>
	/// Besides its label, this group is bound to the TestEmailSettings action.
	/// </summary>
	[AppSettingGroup("Email"), AppSettingGroupAction("Send test email", AppSettingAction.TestEmailSettings)]
	public MailServerConfig MailServer { get; set; } = new();

	/// <summary>
	/// Its Default connection string comes back with {DataPath} replaced, while the stored form
	/// keeps the placeholder.
	/// </summary>
	public ConnectionStringsConfig ConnectionStrings { get; set; } = new();
	public DataRetentionConfig DataRetention { get; set; } = new();

	[AppSettingGroup("Event log")]
	public EventLogConfig EventLog { get; set; } = new();

	public DataExportConfig DataExport { get; set; } = new();
	public MaintenanceConfig Maintenance { get; set; } = new();
	public ProxyConfig Proxy { get; set; } = new();
	public LoggingConfig Logging { get; set; } = new();
	public FeaturePackConfig FeaturePack { get; set; } = new();
	public OAuthConfig OAuth { get; set; } = new();

	[AppSettingGroup("User provisioning")]
	public UserProvisioningConfig UserProvisioning { get; set; } = new();

	// sections this class does not hold (e.g. CommunicationOptions), kept when the file is written back
	[JsonExtensionData]
	private IDictionary<string, JToken> _otherSections = new Dictionary<string, JToken>();
}
