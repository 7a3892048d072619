/*
 * Holds the user provisioning settings for Azure AD and Active Directory, with attributes that
 * label, hint and conditionally show each field. Each AAD field is shown only when
 * ProvisioningType is AAD, and each attributed AD field only when it is AD, through
 * AppSettingVisibility conditions keyed on section "UserProvisioning". Every attributed field
 * requires a license. Two JsonIgnore properties derive validity flags from the stored values and
 * are not serialized.
 */
using System.Text.Json.Serialization;
using LorviRio.MgmtTool.Dal.Shared.Attributes;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Shared.Configuration;

public class UserProvisioningConfig
{
	/// <summary>
	/// Begins with a space because it is appended to hint text. It names the five cron fields in
	/// order.
	/// </summary>
	public const string CRON_HINT = " (minute hour dayOfMonth month dayOfWeek)";

	/// <summary>
	/// Defaults to Local, the zero value. A change to this setting is flagged as needing a restart.
	/// </summary>
	[AppSetting("Provisioning Type", visibility: AppSettingVisibility.Always, changeRequiresRestart: true, licenseRequired: true)]
	public UserProvisioningType ProvisioningType { get; set; }

	[AppSetting("Tenant", visibility: AppSettingVisibility.Always, licenseRequired: true), AppSettingVisibility("UserProvisioning", nameof(ProvisioningType), UserProvisioningType.AAD)]
	public string AADTenant { get; set; } = "";

	[AppSetting("ClientId", visibility: AppSettingVisibility.Always, licenseRequired: true), AppSettingVisibility("UserProvisioning", nameof(ProvisioningType), UserProvisioningType.AAD)]
	public string AADClientId { get; set; } = "";

	[AppSetting("Redirect Url", visibility: AppSettingVisibility.Always, licenseRequired: true), AppSettingVisibility("UserProvisioning", nameof(ProvisioningType), UserProvisioningType.AAD)]
	public string AADRedirectUrl { get; set; } = "";

	/// <summary>
	/// True only when the type is AAD and both the client id and the tenant are non-empty; the
	/// redirect URL is not checked. For example, type AAD with AADTenant set but AADClientId empty
	/// gives false.
	/// </summary>
	[JsonIgnore]
	public bool AADSettingsValid => ProvisioningType == UserProvisioningType.AAD && !string.IsNullOrEmpty(AADClientId) && !string.IsNullOrEmpty(AADTenant);

	// AD
	[AppSetting("Host*", visibility: AppSettingVisibility.Always, licenseRequired: true), AppSettingVisibility("UserProvisioning", nameof(ProvisioningType), UserProvisioningType.AD)]
	public string ADHost { get; set; } = "";

	/// <summary>
	/// The default of 636 matches the secure port named in the hint, consistent with
	/// ADUseSecureCommunication defaulting to true.
	/// </summary>
	[AppSetting("Port", visibility: AppSettingVisibility.Always, licenseRequired: true), AppSettingVisibility("UserProvisioning", nameof(ProvisioningType), UserProvisioningType.AD),
		AppSettingValueHint("default for secure communication: 636; default for unsecure communication: 389")]
	public int ADPort { get; set; } = 636;

	[AppSetting("Use secure communication", visibility: AppSettingVisibility.Always, licenseRequired: true), AppSettingVisibility("UserProvisioning", nameof(ProvisioningType), UserProvisioningType.AD)]
	public bool ADUseSecureCommunication { get; set; } = true;

	/// <summary>
	/// When unset, this is OperatingSystemsStore, the enum's zero member.
	/// </summary>
	[AppSetting("SSL verification", visibility: AppSettingVisibility.Always, licenseRequired: true), AppSettingVisibility("UserProvisioning", nameof(ProvisioningType), UserProvisioningType.AD),
		AppSettingValueHint("Validating certificate of domain controller")]
	public SSLVerifications ADSSLVerification { get; set; }

	/// <summary>
	/// Carries no setting attributes, so it has no alias or visibility condition. Its default
	/// equals AdAttributes.mail.
	/// </summary>
	public string ADEmailAttribute { get; set; } = "mail";

	/// <summary>
	/// Defaults to sAMAccountName, the enum's first member.
	/// </summary>
	[AppSetting("User name attribute", visibility: AppSettingVisibility.Always, licenseRequired: true), AppSettingVisibility("UserProvisioning", nameof(ProvisioningType), UserProvisioningType.AD),
		AppSettingValueHint("Attribute that's used as displayname for users")]
	public ADUserNameAttributes ADUsernameAttribute { get; set; }

	[AppSetting("User base DN (Distinguished Name)*", visibility: AppSettingVisibility.Always, licenseRequired: true), AppSettingVisibility("UserProvisioning", nameof(ProvisioningType), UserProvisioningType.AD),
		AppSettingValueHint("for login and user sync; multiple separated by semicolon")]
	public string ADUserBaseDN { get; set; } = string.Empty;

	[AppSetting("Group base DN (Distinguished Name)", visibility: AppSettingVisibility.Always, licenseRequired: true), AppSettingVisibility("UserProvisioning", nameof(ProvisioningType), UserProvisioningType.AD),
		AppSettingValueHint("for group sync; multiple separated by semicolon")]
	public string ADGroupBaseDN { get; set; } = string.Empty;

	[AppSetting("Username", visibility: AppSettingVisibility.Always, licenseRequired: true), AppSettingVisibility("UserProvisioning", nameof(ProvisioningType), UserProvisioningType.AD),
		AppSettingValueHint("for user/group sync when vSolutionLinkPro execution in non-domain context")]
	public string ADUsername { get; set; } = string.Empty;

	/// <summary>
	/// The positional true sets Password on this field's AppSetting attribute.
	/// </summary>
	[AppSetting("Password", true, visibility: AppSettingVisibility.Always, licenseRequired: true), AppSettingVisibility("UserProvisioning", nameof(ProvisioningType), UserProvisioningType.AD),
		AppSettingValueHint("for user/group sync when vSolutionLinkPro execution in non-domain context")]
	public string ADPassword { get; set; } = string.Empty;

	/// <summary>
	/// The default "0 * * * *" fires at minute 0 of every hour, reading the fields in the order
	/// given by CRON_HINT.
	/// </summary>
	[AppSetting("User sync schedule", visibility: AppSettingVisibility.Always, licenseRequired: true), AppSettingVisibility("UserProvisioning", nameof(ProvisioningType), UserProvisioningType.AD),
		AppSettingValueUnit("cron"), AppSettingValueHint("for user sync that enables rename/deletion" + CRON_HINT)]
	public string? ADUserSyncSchedule { get; set; } = "0 * * * *";

	[AppSetting("Group sync schedule", visibility: AppSettingVisibility.Always, licenseRequired: true), AppSettingVisibility("UserProvisioning", nameof(ProvisioningType), UserProvisioningType.AD),
		AppSettingValueUnit("cron"), AppSettingValueHint("for group sync that enables rename/relocation" + CRON_HINT)]
	public string? ADGroupSyncSchedule { get; set; } = "0 * * * *";

	/// <summary>
	/// Checks only the host, the port and the user base DN, not ProvisioningType. For example,
	/// ADHost set with ADPort 70000 gives false, because the port must lie between 0 and 65535. The
	/// starred aliases, Host* and User base DN*, mark exactly the two string fields checked here.
	/// </summary>
	[JsonIgnore]
	public bool ADSettingsValid => !string.IsNullOrEmpty(ADHost) && ADPort is >= 0 and <= 65535 && !string.IsNullOrEmpty(ADUserBaseDN);
}
