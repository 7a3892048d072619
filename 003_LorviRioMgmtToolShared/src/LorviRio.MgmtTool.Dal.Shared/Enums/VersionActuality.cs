/*
 * Compares versions as -1, 0 or 1, with -2 when no version is available. The remaining members are
 * aliases of these values.
 */
namespace LorviRio.MgmtTool.Dal.Shared.Enums;

public enum VersionActuality
{
    NotAvailable = -2,
    Behind = -1,
    Current = 0,
    Ahead = 1,

    Unknown = NotAvailable,
    Equal = Current,
    Latest = Current,
    CurrentVersion = Current
}
