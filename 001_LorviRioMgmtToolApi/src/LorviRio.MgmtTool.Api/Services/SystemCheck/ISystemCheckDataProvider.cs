/*
 * Declares the latest system-check result, a manual-trigger AutoResetEvent, Run, storing a new
 * result, and triggering an action.
 */
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Services.SystemCheck;

public interface ISystemCheckDataProvider
{
    public SystemCheckDto LatestResult { get; }

    public AutoResetEvent ManualTrigger { get; }

    public void Run();

    public Task Update(SystemCheckDto result);

    public Task Trigger(SystemCheckAction action);
}
