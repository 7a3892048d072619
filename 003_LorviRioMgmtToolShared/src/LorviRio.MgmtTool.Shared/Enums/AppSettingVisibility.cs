/*
 * Flags that control where a setting shows. Always is 0, so HasFlag(Always) is true for every
 * value.
 */
using System;

namespace LorviRio.MgmtTool.Shared.Enums;

[Flags]
public enum AppSettingVisibility
{
    Always = 0,
    IISHosted = 1,
    ServiceHosted = 2,
	SQLite = 4,
	SQLServer = 8,
	IsPostgres = 16,
	None = Always,
	Windows = IISHosted,
	ContainerBased = ServiceHosted,
	IsSQLite = SQLite
}
