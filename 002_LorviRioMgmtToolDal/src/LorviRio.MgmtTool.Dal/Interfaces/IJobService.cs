/*
 * A single operation, ExecuteOneTimeJobs, with no arguments and no result.
 */
namespace LorviRio.MgmtTool.Dal.Interfaces;

public interface IJobService
{
    void ExecuteOneTimeJobs();
}
