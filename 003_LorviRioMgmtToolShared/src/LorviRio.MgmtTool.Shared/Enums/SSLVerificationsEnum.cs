/*
 * Lists certificate check modes. OperatingSystemsStore is 0, so an unset value reads as
 * OperatingSystemsStore.
 */
namespace LorviRio.MgmtTool.Shared.Enums;
public enum SSLVerifications
{
	OperatingSystemsStore,
	NONE
}
