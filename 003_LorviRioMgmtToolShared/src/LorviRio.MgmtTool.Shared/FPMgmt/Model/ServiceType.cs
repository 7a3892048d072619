/*
 * Service kinds in the FPMgmt model: vLinkPro and AlarmManagement.
 */
namespace LorviRio.MgmtTool.Shared.FPMgmt.Model;

public enum ServiceType
{
	vLinkPro,
	AlarmManagement,
}
