/*
 * Holds LDAP attribute name constants. The value of mail equals the default of
 * UserProvisioningConfig.ADEmailAttribute.
 */
namespace LorviRio.MgmtTool.Shared.Const;

public static class AdAttributes
{
	public const string objectGUID = "objectGUID";
	public const string sAMAccountName = "sAMAccountName";
	public const string distinguishedName = "distinguishedName";
	public const string member = "member";
	public const string memberOf = "memberOf";
	public const string userAccountControl = "userAccountControl";
	public const string userPrincipalName = "userPrincipalName";
	public const string mail = "mail";
}
