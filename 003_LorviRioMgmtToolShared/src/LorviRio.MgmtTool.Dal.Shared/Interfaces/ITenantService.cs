/*
 * Exposes the current tenant context: the user's tenants, the visible tenant ids, and flags for
 * tenant filtering and organization management.
 */
using System.Collections.Generic;
using LorviRio.MgmtTool.Shared.Models;

namespace LorviRio.MgmtTool.Dal.Shared.Interfaces;

public interface ITenantService
{
	UserTenant[] Tenants { get; }

	List<int> VisibleTenantIds { get; }

	bool ApplyTenantFilter { get; }
	bool OrganizationManagement { get; }
}
