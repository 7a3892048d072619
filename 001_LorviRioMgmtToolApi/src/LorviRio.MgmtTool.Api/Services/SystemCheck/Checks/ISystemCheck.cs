/*
 * Declares a system check with an enabled flag, display texts, an associated action and tooltip,
 * and an async Run that returns its result.
 */
using LorviRio.MgmtTool.Api.Services.SystemCheck.Checks.General;

namespace LorviRio.MgmtTool.Api.Services.SystemCheck.Checks;

public interface ISystemCheck
{
    public bool Enabled { get; }
    public string Title { get; }

    public string Description { get; }

    public Shared.Enums.SystemCheckAction Action { get; }

    public string ActionTooltip { get; }

    public Task<SystemCheckResult> Run();
}
