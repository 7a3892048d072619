/*
 * Registers the one-time configuration job as a transient OneTimeJob implementation in the service
 * collection.
 */
using LorviRio.MgmtTool.Dal.Jobs;

namespace LorviRio.MgmtTool.Api.Config.Migrations;

public static class JobRegistration
{
    public static void AddOneTimeConfigJobs(this IServiceCollection services)
    {
        services.AddTransient<OneTimeJob, IncreaseFWProgrammingTimeout>();
    }
}
