/*
 * Declares a job that can be scheduled and cancelled.
 */
namespace LorviRio.MgmtTool.Api.Services.Jobs;

public interface ICronJob
{
    void Schedule();
    void Cancel();
}
