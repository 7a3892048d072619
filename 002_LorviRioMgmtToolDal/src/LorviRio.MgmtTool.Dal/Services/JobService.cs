using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Interfaces;
using LorviRio.MgmtTool.Dal.Jobs;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Services;

/// <summary>
/// Runs every registered one-time job once, in the order of coding, and records it in the Job table
/// </summary>
public class JobService : IJobService
{
    private readonly IEnumerable<OneTimeJob> _jobs;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ILogger<JobService> _logger;

    public JobService(IEnumerable<OneTimeJob> jobs, IUnitOfWork unitOfWork, ILogger<JobService> logger)
    {
        _jobs = jobs;
        _unitOfWork = unitOfWork;
        _logger = logger;
    }

    public void ExecuteOneTimeJobs()
    {
        var jobRepo = _unitOfWork.GetRepository<Job>();
        var executed = jobRepo.GetAll(true).Select(j => j.Guid).ToHashSet();

        foreach (var job in _jobs.OrderBy(j => j.DateOfCoding))
        {
            if (executed.Contains(job.JobId))
            {
                continue;
            }

            var name = job.GetType().Name;
            _logger.LogInformation("Executing one-time job {job} ({jobId})", name, job.JobId);
            job.Execute(_unitOfWork);
            jobRepo.Insert(new Job { Guid = job.JobId, Name = name });
            _unitOfWork.SaveChanges();
            executed.Add(job.JobId);
        }
    }
}
