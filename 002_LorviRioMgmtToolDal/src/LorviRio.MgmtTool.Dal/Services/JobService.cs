using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Interfaces;
using LorviRio.MgmtTool.Dal.Jobs;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Services;

/// <summary>
/// Runs every registered one-time job once, in the order of coding, and records it in the Job table.
/// Each job runs in a scope of its own (a fresh context, as if it ran on a later start).
/// </summary>
public class JobService : IJobService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<JobService> _logger;

    public JobService(IServiceScopeFactory scopeFactory, ILogger<JobService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public void ExecuteOneTimeJobs()
    {
        List<Guid> pending;
        using (var scope = _scopeFactory.CreateScope())
        {
            var executed = scope.ServiceProvider.GetRequiredService<IUnitOfWork>().GetRepository<Job>().GetAll(true).Select(j => j.Guid).ToHashSet();
            pending = scope.ServiceProvider.GetServices<OneTimeJob>().OrderBy(j => j.DateOfCoding).Select(j => j.JobId).Where(id => !executed.Contains(id)).ToList();
        }

        foreach (var jobId in pending)
        {
            using var scope = _scopeFactory.CreateScope();
            var job = scope.ServiceProvider.GetServices<OneTimeJob>().First(j => j.JobId == jobId);
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            var name = job.GetType().Name;

            _logger.LogInformation("Executing one-time job {job} ({jobId})", name, jobId);
            job.Execute(unitOfWork);
            unitOfWork.GetRepository<Job>().Insert(new Job { Guid = jobId, Name = name });
            unitOfWork.SaveChanges();
        }
    }
}
