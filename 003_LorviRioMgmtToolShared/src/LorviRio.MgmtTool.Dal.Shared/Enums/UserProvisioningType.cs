/*
 * Lists the user source choices, stored as 0 to 2. LOCAL and LDAP are aliases of Local and AD and
 * carry no Description attributes.
 */
using System.ComponentModel;

namespace LorviRio.MgmtTool.Dal.Shared.Enums;

public enum UserProvisioningType
{
	[Description("Local")] Local = 0,
	[Description("ActiveDirectory")] AD = 1,
	[Description("AzureActiveDirectory")] AAD = 2,
	LOCAL = Local,
	LDAP = AD,
}
