/*
 * Holds the names of the configuration sections.
 */
namespace LorviRio.MgmtTool.Shared.Configuration;

public static class ConfigSectionNames
{
	public const string TOKEN_CONFIG = "TokenConfig";
	public const string HOSTING = "Hosting";
	public const string DB_CONFIG = "DatabaseConfig";
	public const string DEVICE_MANAGEMENT = "DeviceManagement";
	/// <summary>
	/// This value matches the name of the RallaRenCommunicatorConfig class.
	/// </summary>
	public const string RALLAREN_COMMUNICATOR = "RallaRenCommunicator";
	public const string FIRMWARE_MANAGEMENT = "FirmwareManagement";
	public const string SETTINGS_MANAGEMENT = "SettingsManagement";
	public const string COMMUNICATION_OPTIONS = "CommunicationOptions";
	public const string MAIL_SERVER = "MailServer";
	public const string CONNECTION_STRINGS = "ConnectionStrings";
	public const string DATA_RETENTION = "DataRetention";
	public const string EVENT_LOG = "EventLog";
	public const string DATA_EXPORT = "DataExport";
	public const string MAINTENANCE = "Maintenance";
	public const string PROXY = "Proxy";
	public const string LOGGING = "Logging";
	public const string FEATUREPACK = "FeaturePack";
	public const string OAUTH = "OAuth";
	/// <summary>
	/// The visibility attributes in UserProvisioningConfig repeat this value as a literal string,
	/// so renaming this section means updating them as well.
	/// </summary>
	public const string USER_PROVISIONING = "UserProvisioning";
	/// <summary>
	/// The constant is named SUB_MANAGEMENT_HUB, but the section key it holds is "ManagementHub".
	/// </summary>
	public const string SUB_MANAGEMENT_HUB = "ManagementHub";

}
