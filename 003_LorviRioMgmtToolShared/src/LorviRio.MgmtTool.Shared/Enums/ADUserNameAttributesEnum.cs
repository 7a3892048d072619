/*
 * Lists the directory attributes that can serve as a user's display name; sAMAccountName is the
 * default.
 */
namespace LorviRio.MgmtTool.Shared.Enums;
public enum ADUserNameAttributes
{
	sAMAccountName,
	userPrincipalName
}
