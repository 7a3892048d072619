/*
 * Lists system check actions. None is 0 and is the default; ResetCertificate is 1.
 */
namespace LorviRio.MgmtTool.Shared.Enums;

public enum SystemCheckAction
{
    None,
    ResetCertificate
}
