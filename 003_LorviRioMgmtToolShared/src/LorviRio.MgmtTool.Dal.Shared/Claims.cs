/*
 * Holds the claim type names. Roles.GetClaimsForRole issues the system administration,
 * organization administration, device registration, event log and settings claims, each with the
 * value "true".
 */
namespace LorviRio.MgmtTool.Dal.Shared;

public static class Claims
{
	public const string SystemAdministration = "systemAdministration";
	public const string OrganizationAdministration = "organizationAdministration";
	public const string Tenants = "tenants";
	public const string Role = "role";
	public const string Name = "name";
	public const string StrongPassword = "strongPassword";
	public const string DeviceRegistration = "deviceRegistration";
	public const string EventlogManagement = "eventlogManagement";
	public const string SettingsManagement = "settingsManagement";
}
