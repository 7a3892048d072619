/*
 * Maps scheduled-task ids to runners in a concurrent dictionary. Init reads every task with its
 * tags and plans each one unscheduled; Start later schedules every runner that has no
 * CancellationToken yet; AddOrUpdateTask replaces one task's runner. Planning picks the runner
 * type from the task's action, copies the task's fields into it, decrypts the password, stores the
 * runner under the task id and builds its report preview.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.TaskScheduler.Runners;
using LorviRio.MgmtTool.Api.Services.TaskScheduler.Runners.FwUpdate;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Interfaces;

namespace LorviRio.MgmtTool.Api.Services.TaskScheduler;

/// <summary>
/// Keeps one <see cref="ITaskRunner"/> per <see cref="ScheduledTask"/> and lets it schedule its executions.
/// </summary>
public class TaskPlanner : ITaskPlanner
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICryptoService _cryptoService;
    private readonly ILogger<TaskPlanner> _logger;
    /// <summary>
    /// The key is ScheduledTask.Id, so there is at most one runner per task, and AddOrUpdateTask
    /// replaces it.
    /// </summary>
    private readonly ConcurrentDictionary<long, ITaskRunner> _runners = new();

    public TaskPlanner(IServiceProvider serviceProvider, IServiceScopeFactory scopeFactory, ICryptoService cryptoService, ILogger<TaskPlanner> logger)
    {
        _serviceProvider = serviceProvider;
        _scopeFactory = scopeFactory;
        _cryptoService = cryptoService;
        _logger = logger;
    }

    public async Task Init()
    {
        List<ScheduledTask> tasks;
        using (var scope = _scopeFactory.CreateScope())
        using (var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>())
        {
            // Tags are included because PlanTask copies their TagIds, and the scope ends right
            // after this read.
            tasks = unitOfWork.GetRepository<ScheduledTask>().GetAll(true, src => src.Include(t => t.ScheduledTaskTags)).ToList();
        }
        _logger.LogInformation("Loading <{count}> scheduled tasks ...", tasks.Count);
        foreach (var task in tasks)
        {
            // With startImmediate false, runners are only stored here; Start schedules them
            // afterwards.
            await PlanTask(task, false);
        }
    }

    public async Task AddOrUpdateTask(long taskId, bool startImmediate = true)
    {
        // The old runner is stopped and dropped first, so a failed or empty lookup leaves the id
        // without any runner.
        RemoveTask(taskId);
        ScheduledTask task;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            using var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            task = await unitOfWork.GetRepository<ScheduledTask>().FindAsync(t => t.Id == taskId, true, src => src.Include(t => t.ScheduledTaskTags));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to plan scheduled task <{taskId}>", taskId);
            return;
        }
        if (task == null)
        {
            _logger.LogWarning("Scheduled task <{taskId}> not found", taskId);
            return;
        }
        await PlanTask(task, startImmediate);
    }

    /// <summary>
    /// Makes the runner the task's action asks for, hands it the task's fields and creates the report preview
    /// </summary>
    private async Task PlanTask(ScheduledTask task, bool startImmediate)
    {
        try
        {
            var runner = CreateRunner(task.Action);
            runner.ScheduledTaskId = task.Id;
            runner.TenantId = task.TenantId;
            runner.TagIds = task.ScheduledTaskTags.Select(t => t.TagId).ToArray();
            runner.CronInterval = task.CronInterval;
            runner.ExecutionDate = task.ExecutionDate;
            runner.ForceExecution = task.ForceExecution;
            runner.Payload = task.Payload;
            runner.Interval = task.Interval;
            // A password that is empty or cannot be decrypted reaches the runner as null, and the
            // task is still planned.
            runner.Password = DecryptPassword(task);
            // The runner is stored before the preview is built. If the preview throws, the runner
            // stays registered, the error is logged and the scheduling below is skipped.
            _runners[task.Id] = runner;

            await runner.CreateExecutionReportPreview();
            if (startImmediate)
            {
                // The returned task is discarded, so PlanTask does not wait for the scheduling.
                _ = runner.ScheduleExecution();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to plan scheduled task <{taskId}>", task.Id);
        }
    }

    public void RemoveTask(long taskId)
    {
        // TryRemove makes removing an unknown id do nothing.
        if (_runners.TryRemove(taskId, out var runner))
        {
            runner.Stop();
        }
    }

    public ITaskRunner GetTaskRunner(long taskId)
    {
        return _runners.TryGetValue(taskId, out var runner) ? runner : null;
    }

    /// <summary>
    /// Starts the scheduling of every runner that is not running yet.
    /// </summary>
    public void Start()
    {
        foreach (var runner in _runners.Values.Where(r => r.CancellationToken == null))
        {
            _ = runner.ScheduleExecution();
        }
    }

    public void Stop()
    {
        foreach (var runner in _runners.Values)
        {
            runner.Stop();
        }
    }

    private ITaskRunner CreateRunner(TaskAction action)
    {
        // Each action maps to one runner class. An unmapped action throws NotSupportedException,
        // which PlanTask catches and logs, so that task stays without a runner.
        Type runnerType = action switch
        {
            TaskAction.Reboot => typeof(RebootTaskRunner),
            TaskAction.PowerDown => typeof(PowerDownTaskRunner),
            TaskAction.PowerUp => typeof(PowerUpTaskRunner),
            TaskAction.SettingsBackup => typeof(SettingsBackupTaskRunner),
            TaskAction.FirmwareUpdate => typeof(FirmwareUpdateTaskRunner),
            TaskAction.ApplySettingsTemplate => typeof(UploadSettingsTemplateRunner),
            _ => throw new NotSupportedException($"No task runner for action {action}"),
        };
        // The runner comes from the root provider rather than from a scope, so its lifetime is
        // whatever the registration of that type gives it.
        return (ITaskRunner)_serviceProvider.GetRequiredService(runnerType);
    }

    private string DecryptPassword(ScheduledTask task)
    {
        // Null or empty means no password was set for the task.
        if (string.IsNullOrEmpty(task.Password))
        {
            return null;
        }
        try
        {
            return _cryptoService.Decrypt(task.Password);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Password of scheduled task <{taskId}> can't be decrypted", task.Id);
            return null;
        }
    }
}
