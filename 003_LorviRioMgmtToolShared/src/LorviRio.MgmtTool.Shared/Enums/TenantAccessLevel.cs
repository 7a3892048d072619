/*
 * Lists tenant access levels from 0 upward. AccessDenied is 0, so an unset level reads as
 * AccessDenied.
 */
namespace LorviRio.MgmtTool.Shared.Enums;

public enum TenantAccessLevel
{
	AccessDenied,
	AccessRestricted,
	AccessGranted,
	AdministrationCollecting
}
