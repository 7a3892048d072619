/*
 * Provides a fixed tenant context for seeding. Filtering is on, and only tenant 1 is visible, with
 * access granted.
 */
using System.Collections.Generic;
using LorviRio.MgmtTool.Dal.Shared.Interfaces;
using LorviRio.MgmtTool.Shared.Enums;
using LorviRio.MgmtTool.Shared.Models;

namespace LorviRio.MgmtTool.Dal.Shared.Services;

public class SeederTenantService : ITenantService
{
	public const int DefaultTenantId = 1;

	public bool ApplyTenantFilter => true;
	public bool OrganizationManagement => false;
	/// <summary>
	/// These expression bodies build a new array or list on each read, so changes a caller makes to
	/// the result are not kept.
	/// </summary>
	public UserTenant[] Tenants => [new() { TenantId = DefaultTenantId, AccessLevel = TenantAccessLevel.AccessGranted }];
	public List<int> VisibleTenantIds => [DefaultTenantId];
}
