/*
 * Maps role names to the claims those roles grant.
 */
using System.Collections.Generic;
using System.Security.Claims;

namespace LorviRio.MgmtTool.Dal.Shared;

public static class Roles
{
	public const string Administrator = "Administrator";
	public const string Operator = "Operator";

	/// <summary>
	/// Builds the table on every call, so each caller gets new Claim lists. Lookup is
	/// case-sensitive: an unknown role throws KeyNotFoundException, and Operator returns an empty
	/// list.
	/// </summary>
	public static List<Claim> GetClaimsForRole(string role)
	{
		var claims = new Dictionary<string, List<Claim>>
		{
			{
				Administrator, new List<Claim>()
				{
					new Claim(Claims.SystemAdministration, "true"),
					new Claim(Claims.OrganizationAdministration, "true"),
					new Claim(Claims.DeviceRegistration, "true"),
					new Claim(Claims.EventlogManagement, "true"),
					new Claim(Claims.SettingsManagement, "true"),
				}
			},
			{
				Operator, new List<Claim>()
			},
		};

		return claims[role];
	}
}
