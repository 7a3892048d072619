namespace LorviRio.MgmtTool.Shared.Const;

public static class TenantConst
{
	/// <summary>
	/// Tenant of devices that are not assigned to a tenant yet
	/// </summary>
	public const int UNASSIGNED_TENANT_ID = -1;
}
