/*
 * One tenant a user can reach, with the access level granted there.
 */
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Shared.Models;

public class UserTenant
{
	public int TenantId { get; set; }
	public TenantAccessLevel AccessLevel { get; set; }
}
