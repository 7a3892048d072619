/*
 * Runs one scheduled device task, either on a cron-based timer or for devices onboarded while the
 * runner listens for device changes. ScheduleExecution starts a loop that calls Schedule every ten
 * seconds. Time-based runners call Run once the computed _nextRun has passed. Event-based runners
 * move due entries out of a locked waiting dictionary into RunUntilSuccess. Both paths select
 * devices by static filters (creation time, tags, capability, tenant), then by concurrent login
 * checks and state rules, trigger the derived class's action on the devices that pass, and persist
 * and broadcast an execution report; Run also writes event-log entries, and Stop cancels the loop
 * and drops the subscription.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NCrontab;
using Serilog.Context;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Hubs.DeviceState;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.EventLogging;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using Device = LorviRio.MgmtTool.Dal.Models.Device;
using DeviceMutationCode = LorviRio.MgmtTool.Dal.Enums.DeviceMutationCode;

namespace LorviRio.MgmtTool.Api.Services.TaskScheduler.Runners;
/// <summary>
/// Base for concrete runners, which supply the action, user action, required capability and the
/// delegator call; the public properties describe the scheduled task and must be set before
/// ScheduleExecution or Run is used.
/// </summary>
public abstract class TaskRunner : ITaskRunner
{
    /// <summary>
    /// Placeholder in the day field of CronInterval meaning the last day of the month;
    /// GetNextExecutionTime replaces it with the real day count before parsing.
    /// </summary>
    private const string LAST_DAY_OF_MONTH_VALUE = "999";
    /// <summary>
    /// Seconds the scheduler loop waits between two Schedule calls, and also after an unexpected
    /// error.
    /// </summary>
    private const int SCHEDULER_INTERVAL = 10;
    protected readonly IServiceScopeFactory _serviceScopeFactory;
    readonly IRallaRenCommunicator _rallaRenCommunicator;
    readonly IHubContext<WebAppHub, IWebAppHubClient> _hubContext;
    readonly IMapper _mapper;
    protected readonly ILogger _logger;
    /// <summary>
    /// Next due time of a time-based task; it is only assigned for time-based intervals and is
    /// returned unchanged by GetNextExecutionTime for the others.
    /// </summary>
    private DateTime _nextRun;
    private readonly IOptionsMonitor<DeviceManagementConfig> _config;
    protected readonly IDeviceService _deviceService;

    /// <summary>
    /// Type name plus a new GUID, so each runner instance, even two of the same type, has its own
    /// device-change subscription to remove in Stop.
    /// </summary>
    private readonly string _subscriberName;

    /// <summary>
    /// Set once Handle_DeviceChanged is subscribed, so repeated InitEventBased calls do not
    /// subscribe twice and Stop only unsubscribes when needed.
    /// </summary>
    private bool registeredForEvents = false;
    /// <summary>
    /// Delay before a device that failed in RunUntilSuccess is queued again.
    /// </summary>
    private readonly int RETRY_IN_MINUTES = 60;

    /// <summary>
    /// Devices that are restarted or onboarded while the hub is subscribed and found to be matching the scheduled task's criteria are added to this dictionary to be processed when their NextExecutionTimes arrive.
    /// The scheduler polls the dictionary for due entries, picks them up there and removes the items as they're processed.
    /// In case of a failure, they will be added to the dictionary again with a new NextExecutionTime.
    /// Devices in this Dictionary are by nature different from devices tried to appliy through to DynamicFilters in ScheduledExecution.
    /// </summary>
    private readonly Dictionary<string, WaitingDevice> _eventBasedDevices = [];

    protected TaskRunner(IServiceScopeFactory scopeFactory,
        IRallaRenCommunicator rallaRenCommunicator,
        IHubContext<WebAppHub, IWebAppHubClient> hubContext,
        IDeviceService deviceService,
        IMapper mapper,
        ILogger<TaskRunner> logger,
        IOptionsMonitor<DeviceManagementConfig> options)
    {
        _serviceScopeFactory = scopeFactory;
        _rallaRenCommunicator = rallaRenCommunicator;
        _hubContext = hubContext;
        _deviceService = deviceService;
        _mapper = mapper;
        _logger = logger;
        // Built once here, because the same name must be passed to both SubscribeDeviceChanges and
        // UnsubscribeDeviceChanges.
        _subscriberName = GetType().Name + Guid.NewGuid().ToString();
        _config = options;
    }

    protected abstract TaskAction TaskAction { get; set; }
    protected abstract UserAction UserAction { get; set; }
    protected abstract DeviceTypeCapability RequiredCapability { get; set; }
    /// <summary>
    /// Implemented by each runner to start its action on the given device ids; Run and
    /// RunUntilSuccess match the returned per-device Results back to report items by DeviceId.
    /// </summary>
    protected abstract Task<ActionTriggerResult> TriggerActionDelegator(IActionDelegator actionDelegator, List<string> deviceIds);

    public int ScheduledTaskId { get; set; }
    public int? TenantId { get; set; }
    public int[] TagIds { get; set; } = null!;
    public string? CronInterval { get; set; } = null!;
    public string? Password { get; set; }
    public DateTime? ExecutionDate { get; set; }
    public bool ForceExecution { get; set; }
    /// <summary>
    /// Default payload holds only the device ids; Run also uses it to build a result when no device
    /// qualifies.
    /// </summary>
    public virtual object GetTaskPayload(List<string> deviceIds)
    {
        return new PayloadBaseDto { DeviceIds = deviceIds };
    }

    /// <summary>
    /// Replaced with a new source by every ScheduleExecution call and cancelled by Stop.
    /// </summary>
    public CancellationTokenSource? CancellationToken { get; set; }
    /// <summary>
    /// This is mostly set in override methods of the derrivated classes and then stored into Db for pesistence accross API restarts.
    /// </summary>
    public string? Payload { get; set; }
    public TaskInterval Interval { get; set; }

    /// <summary>
    /// Static, so every runner instance in the process shares this one lock around its waiting
    /// dictionary.
    /// </summary>
    private static object _lockObj = new();

    /// <summary>
    /// Entry of the waiting dictionary: a device id and the earliest time Schedule may pick it up.
    /// </summary>
    class WaitingDevice
    {
        internal string DeviceId { get; set; } = null!;
        internal DateTime NextExecutionTime { get; set; }
    }

    /// <summary>
    /// What a delegator call returned; Run extends Results with failure entries for skipped devices
    /// before the event log is written.
    /// </summary>
    public class ActionTriggerResult
    {
        public UserAction Action { get; set; }
        public List<ProcessorResult> Results { get; set; } = [];
        public object? Payload { get; set; }
    }

    /// <summary>
    /// Used only in log lines; the tag list is added when tags restrict the task.
    /// </summary>
    protected string GetTaskDescription()
    {
        if(TagIds != null && TagIds.Any())
        {
            return $"{this.TaskAction} on tenant {TenantId} with tag-restriction {string.Join(',', TagIds)}";
        }
        return $"{this.TaskAction} on tenant {TenantId}";
    }

    /// <summary>
    /// The connection must be Available; Active and Standby then qualify, and Busy qualifies only
    /// when ForceExecution is set. Every other combination, including any unavailable connection,
    /// returns false.
    /// </summary>
    protected virtual bool IsActionAllowed(OperatingState operatingState, ConnectionState connectionState)
    {
        if (connectionState == ConnectionState.Available)
        {
            switch (operatingState)
            {
                case OperatingState.Active:
                case OperatingState.Standby:
                    {
                        return true;
                    }
                default:
                    {
                        if (ForceExecution && operatingState == OperatingState.Busy)
                        {
                            return true;
                        }
                        return false;
                    }
            }
        }
        return false;
    }

    /// <summary>
    /// In preview this yields None, so ApplyDynamicFilters then returns no ids to trigger; a Busy
    /// device under ForceExecution is marked ForceExecution so Run can later report
    /// ForceExecutionTriggered.
    /// </summary>
    protected virtual TaskExecutionResult GetSuccessExecutionResult(bool preview, OperatingState operatingState)
    {
        if (preview)
        {
            return TaskExecutionResult.None;
        }
        if (operatingState == OperatingState.Busy && ForceExecution)
        {
            return TaskExecutionResult.ForceExecution;
        }
        return TaskExecutionResult.Success;
    }

    protected void PublishExecutionReport(ScheduledTaskExecutionReport report)
    {
        // The report is mapped to its DTO and sent to every connected hub client.
        var reportDto = _mapper.Map<ScheduledTaskExecutionReportDto>(report);
        _hubContext.Clients.All.OnTaskExecuted(reportDto);
    }

    /// <summary>
    /// Used When processing devices of an onboarded device. The reports will be accumuniated from idividual devices insteadn of sent in a bulk at the end of the scener.
    /// </summary>
    protected async Task UpdateExecutionReport(ScheduledTaskExecutionReport report)
    {
        try
        {
            // A new scope and unit of work are used for each save, so this can be called from the
            // scheduler loop without a request scope.
            using var scope = _serviceScopeFactory.CreateScope();
            using var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            var taskRepo = unitOfWork.GetRepository<ScheduledTask>();
            var task = await taskRepo.GetByIdAsync(ScheduledTaskId);
            // With a positive IncrementalReportCount and a stored report, the new items are merged
            // into the stored one; otherwise the stored report is replaced completely.
            if (task.IncrementalReportCount > 0 && !string.IsNullOrEmpty(task.ExecutionReport))
            {
                task.ExecutionReport = UpdateIncrementalReport(task, report);
            }
            else
            {
                task.ExecutionReport = report.ToString();
            }
            var res = await unitOfWork.SaveChangesAsync();
            // Clients are only notified when the save wrote at least one row.
            if (res > 0)
            {
                PublishExecutionReport(report);
            }
            else
            {
                _logger.LogWarning("Nothing persisted when trying to save execution report for task {taskId}", ScheduledTaskId);
            }
            _logger.LogInformation((report.Preview ? "ExecutionReport-Preview" : "ExecutionReport") + ": " + report.ToStringFlattened());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist execution report for task {taskId}", ScheduledTaskId);
        }
    }
    /// <summary>
    /// Rebuilds the stored report from its string, merges the new one using the task's incremental
    /// count, and recomputes both flags over all accumulated items.
    /// </summary>
    private string UpdateIncrementalReport(ScheduledTask task, ScheduledTaskExecutionReport report)
    {
        var accumulatedReport = ScheduledTaskExecutionReport.Deserialize(task.ExecutionReport!);
        accumulatedReport.Merge(report, task.IncrementalReportCount);
        // The merged report counts as a preview only while every item still has result None, so
        // one real execution turns the whole report into a real one.
        accumulatedReport.Preview = !accumulatedReport.Items.Any(x => x.Result != TaskExecutionResult.None);
        accumulatedReport.Success = accumulatedReport.Items.All(x => x.Success);
        return accumulatedReport.ToString();
    }

    /// <summary>
    /// Selects the devices exactly as a real run would, but with preview set, so no action is
    /// triggered and each passing device gets result None.
    /// </summary>
    public async Task CreateExecutionReportPreview()
    {
        var report = new ScheduledTaskExecutionReport() { Preview = true };
        await GetEffectedDevices(report, preview: true, manualExecution: false);
        // The preview succeeds only if at least one device was found and none of them failed a
        // check; an empty device list gives false.
        report.Success = report.Items.Count > 0 && report.Items.All(i => i.Result == TaskExecutionResult.None);
        await UpdateExecutionReport(report);
    }

    /// <summary>
    /// Finds the first month at or after refDate's month that the cron month field (the fourth
    /// space-separated field) allows, and returns its day count. For example, with refDate in
    /// November and month field "2,5", the loop steps 11, 12, 1, 2 and stops at 2; since 2 is below
    /// 11 the next year is used, giving 28 or 29.
    /// </summary>
    public int GetLastDayOfScheduledMonth(DateTime refDate)
    {
        var monthsField = CronInterval!.Split(" ")[3];
        // A "*" month field means all twelve months; any other value is read as a comma-separated
        // list of month numbers.
        var targetMonths = monthsField == "*" ? (new int[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12}).AsEnumerable() : monthsField.Split(',').Select(value => int.Parse(value));
        var curMonth = refDate.Month;
        for (int i = 0; i < 12; i++)
        {
            if (targetMonths.Contains(curMonth))
            {
                // found target month
                break;
            }
            // Go to next month
            curMonth = curMonth % 12 + 1; // Because method DaysInMonth is not zeRo-based
        }
        // A month number below refDate's month means the loop wrapped past December, so the month
        // lies in the following year.
        var targetYear = curMonth < refDate.Month ? refDate.Year + 1 : refDate.Year;
        return DateTime.DaysInMonth(targetYear, curMonth);
    }

    /// <summary>
    /// Event-based tasks have no cron schedule, so they simply return the stored _nextRun.
    /// </summary>
    public DateTime GetNextExecutionTime(DateTime refDate)
    {
        if (!IsTimeBasedTask())
        {
            return _nextRun;
        }

        var targetCron = CronInterval;
        // String.Replace changes every occurrence of "999" in the cron string, not only the day
        // field.
        if (CronInterval!.Contains(LAST_DAY_OF_MONTH_VALUE))
        {
            targetCron = CronInterval.Replace(LAST_DAY_OF_MONTH_VALUE, GetLastDayOfScheduledMonth(refDate).ToString());
        }

        // The expression is parsed as a standard five-field crontab: minute, hour, day, month,
        // weekday.
        var schedule = CrontabSchedule.Parse(targetCron);
        var retVal = schedule.GetNextOccurrence(refDate);
        // Only for a substituted last-day expression: if the next occurrence falls outside
        // refDate's month, this month's last day has already passed or the month is not scheduled.
        // For example, with "0 8 999 * *" at 09:00 on the 31st of a 31-day month, the next "day
        // 31" occurrence lies in a later month, so the search restarts from the 1st of the next
        // month and substitutes that month's own day count.
        if (targetCron != CronInterval && (retVal.Month != refDate.Month || retVal.Year != refDate.Year))
        {
            // the last day of this month is past (or not scheduled): look from the next month on
            return GetNextExecutionTime(new DateTime(refDate.Year, refDate.Month, 1).AddMonths(1));
        }
        // Without an ExecutionDate the cron occurrence is used as it is.
        if (ExecutionDate == null)
        {
            return retVal;
        }
        else
        {
            // A one-off date keeps its local calendar day and takes only the hour and minute of
            // the cron occurrence; if that moment has passed, MaxValue is returned so Schedule
            // never runs the task again.
            var date = ExecutionDate.Value.ToLocalTime();
            var execOnDate = new DateTime(date.Year, date.Month, date.Day, retVal.Hour, retVal.Minute, 0);
            return execOnDate >= DateTime.Now ? execOnDate : DateTime.MaxValue;
        }
    }

    /// <summary>
    /// Get Device with Service
    /// </summary>
    protected async Task<List<string>> GetEffectedDevices(ScheduledTaskExecutionReport report, bool preview = false, bool manualExecution = false)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        using var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        var taskRepo = unitOfWork.GetRepository<ScheduledTask>();
        var task = await taskRepo.FindAsync(x => x.Id == ScheduledTaskId);
        var deviceQry = ApplyStaticFilters(_deviceService.GetAll(DeviceReadOptions.AllProperties), task, manualExecution: manualExecution);
        // Persisted and default password fallback are only enabled for OnOnboarding tasks.
        var effectedDevices = await ApplyDynamicFilters(report, deviceQry, preview, withPasswordFallback: task.Interval == TaskInterval.OnOnboarding);
        return effectedDevices;
    }

    /// <summary>
    /// A device must be created at or after createdTimeFilter, have at least one of TagIds when
    /// tags are set, share at least one bit with RequiredCapability, and belong to TenantId.
    /// </summary>
    private Expression<Func<Device, bool>> DeviceFilterCondition(DateTime createdTimeFilter)
    {
        // An empty or null TagIds array disables the tag test rather than excluding every device.
        var tagFilter = TagIds != null && TagIds.Length != 0;
        return d => d.CreatedAt >= createdTimeFilter
            && (!tagFilter || (d.DeviceMeta != null && d.DeviceMeta.DeviceMetaTags.Any(x => TagIds.Contains(x.TagId))))
            && (d.DeviceType.Capability & RequiredCapability) > 0
            && d.DeviceMeta.TenantId == TenantId;
    }

    private IEnumerable<Device> ApplyStaticFilters(IEnumerable<Device> devices, ScheduledTask task, bool manualExecution = false)
    {
        // Time-based and manual runs consider devices of any age; otherwise only devices created
        // at or after the task itself are considered.
        var timestamp = IsTimeBasedTask() || manualExecution ? DateTime.MinValue : task.CreatedAt;
        // The whole device list is materialised and the compiled condition is applied in memory.
        var filteredDevices = devices.ToList().Where(DeviceFilterCondition(timestamp).Compile());
        return filteredDevices;
    }

    /// <summary>
    /// Base rule: any connection state other than Unavailable lets the login check proceed; runners
    /// may override it.
    /// </summary>
    protected virtual bool MeetsCommunicationPrerequisits(Device device)
    {
        return device.CurrentStates.ConnectionState != ConnectionState.Unavailable;
    }

    protected virtual async Task<AccessPermittedResult> VerifyDeviceLogin(Device device, bool withPasswordFallback)
    {
        // Enforce locally a small timeout of less than 5 seconds to prevent the ApiModulizationService.Service_Status method from failing when polled by C-CUBEs. 
        // E.g. When controling more than 50 panels with 3 seconds timeout configured in the MgmtTool
        var ct = new CancellationTokenSource(1000);
        // Both fallbacks follow withPasswordFallback together; the explicit Password of the task
        // is always passed.
        var loginCredentials = new LoginCredentials() { Password = Password, WithPersistedPasswordFallback = withPasswordFallback, WithDefaultPasswordFallback = withPasswordFallback };
        var serviceAccessResult = await _rallaRenCommunicator.EnsureAccessPermitted(ct.Token, device, loginCredentials);
        return serviceAccessResult;
    }

    /// <summary>
    /// Runs the access check for all devices at once, then evaluates each device in turn, adds one
    /// report item per device and returns the ids whose result is Success or ForceExecution.
    /// </summary>
    private async Task<List<string>> ApplyDynamicFilters(ScheduledTaskExecutionReport report,
        IEnumerable<Device> devices,
        bool preview = false,
        bool withPasswordFallback = false)
    {
        // Keyed by the device object, so results are paired with the device they were started for.
        var verificationTasks = new Dictionary<Device, Task<AccessPermittedResult>>();

        foreach (var device in devices)
        {
            // Each check runs on the thread pool and reloads the device first, so it works with
            // current connection data.
            verificationTasks.Add(device, Task.Run(async () =>
            {
                try
                {
                    var currDevice = _deviceService.Get(device.DeviceId, DeviceReadOptions.AllProperties);
                    if (!MeetsCommunicationPrerequisits(currDevice))
                    {
                        // A device failing the communication prerequisite is not logged in to and
                        // is reported as a communication error.
                        return AccessPermittedResult.CommunicationError;
                    }
                    var serviceAccess = await VerifyDeviceLogin(currDevice, withPasswordFallback);
                    return serviceAccess;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    _logger.LogWarning(ex, "Password of device <" + device.Key + "> is deleted");
                    await _deviceService.UpdateFlatDeviceAsync(device.SerialNumber, (update) => update.Password = null);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, message: "/S={serial} Unexpected error in EnsureAccessPermitted", device.DeviceId);
                }

                // Any caught exception ends as Denied, so one failing device never fails the whole
                // WhenAll.
                return AccessPermittedResult.Denied;
            }));
        }

        // All checks must finish before any result is read; each task already turns its exceptions
        // into a result.
        await Task.WhenAll(verificationTasks.Values.ToArray());
        var effectedDeviceIds = new List<string>();
        foreach (var (device, task) in verificationTasks)
        {
            // Load fresh object from DB. It might have changed since datasource based on event has been compiled.
            var freshDevice = _deviceService.Get(device.DeviceId, DeviceReadOptions.AllProperties);
            var operatingState = freshDevice.CurrentStates.OperatingState;
            var connectionState = freshDevice.CurrentStates.ConnectionState;
            var isAllowed = false;
            TaskExecutionResult executionResult;

            string type = freshDevice.DeviceType.Type;
            // These four device types with firmware below the tested version get the firmware
            // result whatever their access or state, and they are never triggered.
            if ((type.Equals("CB1") || type.Equals("CBC") || type.Equals("CBP") || type.Equals("CPP")) && FWHelper.LowerThan1_32g(freshDevice))
            {
                // C-CUBEs in version lower 1.32 don't support restart
                executionResult = TaskExecutionResult.FWVersionNeedToBeAtLeast132;
            }
            else
            {
                isAllowed = IsActionAllowed(operatingState, connectionState);

                switch (task.Result)
                {
                    // A communication error still counts as success when the fresh state passes
                    // IsActionAllowed, because the state may have changed since the check.
                    case AccessPermittedResult.CommunicationError:
                        executionResult = isAllowed ? GetSuccessExecutionResult(preview, operatingState) : TaskExecutionResult.CommunicationIssue;
                        break;
                    case AccessPermittedResult.Granted:
                        if (isAllowed)
                        {
                            executionResult = GetSuccessExecutionResult(preview, operatingState);
                        }
                        else
                        {
                            // A granted device in a disallowed state is reported as PublishingMode
                            // for Publishing or Standby, and as UnexpectedState otherwise.
                            executionResult = operatingState == OperatingState.Publishing || operatingState == OperatingState.Standby ? TaskExecutionResult.PublishingMode : TaskExecutionResult.UnexpectedState;
                        }
                        break;
                    default:
                        // Denied or other access results never lead to triggering: an allowed
                        // state yields Access, any other yields UnexpectedState.
                        executionResult = isAllowed ? TaskExecutionResult.Access : TaskExecutionResult.UnexpectedState;
                        break;
                }
            }

            report.Items.Add(new ScheduledTaskExecutionReportItem
            {
                DeviceId = device.DeviceId,
                DeviceDescription = device.Description,
                FWVersion = device.FWVersion,
                IpAddress = device.IpAddress,
                Result = executionResult,
                ExecutionTime = DateTime.Now
            });


            _logger.LogTrace($"Effected Device <{device.Description}>. ExecutionResult={executionResult}, OperatingState={operatingState}, ConnectionState={connectionState}, IsAllowed={isAllowed}");
            // Only these two results are triggered; preview results are None, so a preview returns
            // an empty list.
            if (executionResult == TaskExecutionResult.Success || executionResult == TaskExecutionResult.ForceExecution)
            {
                effectedDeviceIds.Add(device.DeviceId);
            }
        }
        return effectedDeviceIds;
    }

    /// <summary>
    /// Performs one full execution: selects devices, triggers the action on the passing ones,
    /// rewrites each report item from the delegator results, persists and broadcasts the report,
    /// and writes the event log.
    /// </summary>
    public async Task Run(bool manualExecution = false)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        // The delegator is resolved from a scope that lives for the whole run.
        var actionDelegator = scope.ServiceProvider.GetRequiredService<IActionDelegator>();
        var report = new ScheduledTaskExecutionReport()
        {
            ScheduledTaskId = ScheduledTaskId,
            ExecutionTime = DateTime.Now,
            Preview = false,
        };
        ActionTriggerResult? actionResult = null;
        var deviceIds = await GetEffectedDevices(report, manualExecution: manualExecution);
        if (deviceIds != null && deviceIds.Any())
        {
            _logger.LogInformation("Executing " + GetTaskDescription() + "...");
            actionResult = await TriggerActionDelegator(actionDelegator, deviceIds);
            actionResult.Results ??= []; // the delegator returns null when the devices are offline or busy
            _logger.LogInformation("Executed " + GetTaskDescription());
        }
        else
        {
            _logger.LogWarning("Scheduled Task " + GetTaskDescription() + " didn't find any effected devices");
            // With no passing devices nothing is triggered; a result with the user action and the
            // default payload is built so the report items below can still be recorded.
            actionResult = new ActionTriggerResult { Action = UserAction, Payload = GetTaskPayload(deviceIds!) };
        }
        // Triggered devices become SuccessTriggered or ForceExecutionTriggered when their
        // delegator result succeeded and Exception when it failed, and keep their result when the
        // delegator returned nothing for them; every other item adds a failed result whose message
        // names the reason.
        if (report.Items.Any())
        {
            report.Items.ForEach(i =>
            {
                switch (i.Result)
                {
                    case TaskExecutionResult.Success:
                    case TaskExecutionResult.ForceExecution:
                        var taskResult = actionResult.Results.FirstOrDefault(r => r.DeviceId == i.DeviceId);
                        if (taskResult != null)
                        {
                            i.Result = taskResult.Success ? (i.Result == TaskExecutionResult.Success ? TaskExecutionResult.SuccessTriggered : TaskExecutionResult.ForceExecutionTriggered) : TaskExecutionResult.Exception;
                            i.ResultMessage = taskResult.ResponseMessage;
                        }
                        break;
                    case TaskExecutionResult.CommunicationIssue:
                        actionResult.Results.Add(ProcessorResult.Failed(i.DeviceId, "Offline"));
                        break;
                    case TaskExecutionResult.UnexpectedState:
                        actionResult.Results.Add(ProcessorResult.Failed(i.DeviceId, "Busy"));
                        break;
                    case TaskExecutionResult.FWVersionNeedToBeAtLeast132:
                        actionResult.Results.Add(ProcessorResult.Failed(i.DeviceId, "FWVersionNeedToBeAtLeast132"));
                        break;
                    case TaskExecutionResult.PublishingMode:
                        actionResult.Results.Add(ProcessorResult.Failed(i.DeviceId, "Standby"));
                        break;
                    default:
                        actionResult.Results.Add(ProcessorResult.Failed(i.DeviceId, "Not yet executed"));
                        break;
                }
            });
            // The report succeeds only if every item ended in one of the four success results; a
            // report without items is a failure.
            report.Success = report.Items.All(i =>
                                            i.Result == TaskExecutionResult.Success ||
                                            i.Result == TaskExecutionResult.ForceExecution ||
                                            i.Result == TaskExecutionResult.SuccessTriggered ||
                                            i.Result == TaskExecutionResult.ForceExecutionTriggered);
        }
        else
        {
            report.Success = false;
        }
        // The report is saved before the event log is written, and errors in both steps are only
        // logged.
        await UpdateExecutionReport(report);
        WriteEventLog(actionResult);
    }

    /// <summary>
    /// Writes one bulk event for the results flagged for the event log, with their success or
    /// failure and messages.
    /// </summary>
    private void WriteEventLog(ActionTriggerResult? actionResult)
    {
        try
        {
            if (actionResult == null) return;
            var results = actionResult.Results.Where(t => t.WriteEventLog);
            if (results.Any())
            {
                var payload = actionResult.Payload!;
                // The payload is either a single IActionPayload or an array of them; for an array,
                // the event info comes from its first element.
                var eventInfo = typeof(IActionPayload).IsAssignableFrom(payload.GetType()) ? (payload as IActionPayload)!.GetEventLogInfo() : (payload as IActionPayload[])!.FirstOrDefault()?.GetEventLogInfo();
                using var scope = _serviceScopeFactory.CreateScope();
                var evenLogger = scope.ServiceProvider.GetRequiredService<IEventLogger>();
                evenLogger.AddBulk(results.Select(res => res.DeviceId).ToArray(),
                actionResult.Action,
                Dal.Enums.EventTrigger.Scheduler,
                results.Select(res => res.Success ? Dal.Enums.EventResult.Succeeded : Dal.Enums.EventResult.Failed).ToArray(),
                eventInfo,
                results.Select(res => res.ResponseMessage).ToArray(),
                null
                );
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add processor-results to event-log queue");
        }
    }

    /// <summary>
    /// Execution path for event-based tasks: the given devices skip the static filters, login uses
    /// password fallback, and devices that do not end as successful are queued again when retries
    /// are enabled.
    /// </summary>
    public async Task RunUntilSuccess(IEnumerable<Device> devices)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        var actionDelegator = scope.ServiceProvider.GetRequiredService<IActionDelegator>();
        var report = new ScheduledTaskExecutionReport()
        {
            ScheduledTaskId = ScheduledTaskId,
            ExecutionTime = DateTime.Now,
            Preview = false,
        };
        ActionTriggerResult? actionResult = null;
        // Always uses password fallback, unlike the time-based path, which uses it only for
        // OnOnboarding tasks.
        var deviceIds = await ApplyDynamicFilters(report, devices, preview: false, withPasswordFallback: true);
        if (deviceIds != null && deviceIds.Any())
        {
            _logger.LogInformation("Executing " + GetTaskDescription() + "...");
            actionResult = await TriggerActionDelegator(actionDelegator, deviceIds);
            _logger.LogInformation("Executed " + GetTaskDescription());
            // as in Run: a device the action was triggered on counts as success (else it is retried)
            foreach (var i in report.Items.Where(i => i.Result is TaskExecutionResult.Success or TaskExecutionResult.ForceExecution))
            {
                var taskResult = actionResult.Results?.FirstOrDefault(r => r.DeviceId == i.DeviceId);
                if (taskResult != null)
                {
                    i.Result = taskResult.Success ? (i.Result == TaskExecutionResult.Success ? TaskExecutionResult.SuccessTriggered : TaskExecutionResult.ForceExecutionTriggered) : TaskExecutionResult.Exception;
                    i.ResultMessage = taskResult.ResponseMessage;
                }
            }
        }
        else
        {
            _logger.LogWarning("Scheduled Task " + GetTaskDescription() + " didn't found any effected devices");
        }
        // Success is read from each item's Success property; any device not among them counts as
        // failed.
        var successDevices = report.Items.Where(x => x.Success).Select(x => x.DeviceId);
        // An empty report counts as a failure, as in Run.
        report.Success = report.Items.Any() && report.Items.All(i => i.Success);
        var failedDevices = report.Items.Select(x => x.DeviceId).Except(successDevices).ToList();
        // The retry setting is read from the current configuration at each call, so it can be
        // changed without a restart.
        if (failedDevices.Any() && _config.CurrentValue.ManagementHub.RetryOnboardingTasks)
        {
            var refDate = DateTime.Now.AddMinutes(RETRY_IN_MINUTES);
            _logger.LogInformation($"<{failedDevices.Count()}> devices failed. Retry at <{refDate}>");
            lock (_lockObj)
            {
                foreach(var deviceId in failedDevices)
                {
                    // TryAdd keeps an entry that is already waiting, so a device is never queued
                    // twice and its earlier due time stays.
                    _eventBasedDevices.TryAdd(deviceId, new WaitingDevice { DeviceId = deviceId, NextExecutionTime = refDate });
                }
            }
        }
        await UpdateExecutionReport(report);
    }

    /// <summary>
    /// The five listed intervals are driven by CronInterval; every other interval is event-based.
    /// </summary>
    private bool IsTimeBasedTask() => Interval switch
    {
        TaskInterval.NoRepeat or TaskInterval.Daily or TaskInterval.Weekly or TaskInterval.Monthly or TaskInterval.Annually => true,
        _ => false,
    };

    /// <summary>
    /// Queues, one minute from now, every device that passes the static filters but is not marked
    /// successful in the stored report and is not already waiting; it does nothing when retries are
    /// disabled or no report is stored yet.
    /// </summary>
    public async Task InitRetryQueue()
    {
        try
        {
            if(!_config.CurrentValue.ManagementHub.RetryOnboardingTasks)
            {
                return;
            }

            ScheduledTask task;
            IEnumerable<Device> effectedDevices;
            using (var scope = _serviceScopeFactory.CreateScope())
            {
                using var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
                var taskRepo = unitOfWork.GetRepository<ScheduledTask>();
                task = await taskRepo.GetByIdAsync(ScheduledTaskId);
                // The task's creation time limits this selection for event-based tasks, as in
                // ApplyStaticFilters.
                effectedDevices = ApplyStaticFilters(_deviceService.GetAll(DeviceReadOptions.AllProperties), task);
            }
            // Without a stored report nothing is queued.
            if (!string.IsNullOrEmpty(task.ExecutionReport) && effectedDevices.Any())
            {
                var persistedReport = ScheduledTaskExecutionReport.Deserialize(task.ExecutionReport);
                var successDevices = persistedReport.Items.Where(x => x.Success).Select(x => x.DeviceId);
                effectedDevices = effectedDevices.Where(x => !successDevices.Contains(x.DeviceId) && !_eventBasedDevices.ContainsKey(x.DeviceId)).ToList();
                var refDate = DateTime.Now.AddSeconds(60);
                foreach (var device in effectedDevices)
                {
                    _eventBasedDevices.TryAdd(device.DeviceId, new WaitingDevice { DeviceId = device.DeviceId, NextExecutionTime = refDate });
                }
            }
            _logger.LogInformation("Retry for <{count}> devices scheduled ...", effectedDevices.Count());
        }
        catch (TaskCanceledException)
        {
            _logger.LogInformation("Retry was cancelled");
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so the caller can still subscribe for device
            // changes.
            _logger.LogError(exception: ex, "Unexptected error in retry onboarding. Retry will be scheduled again.");
        }
    }

    /// <summary>
    /// The retry queue is refilled at each call, but the subscription happens only once until Stop
    /// clears the flag.
    /// </summary>
    public async Task InitEventBased()
    {

        await InitRetryQueue();

        if (registeredForEvents)
        {
            return;
        }
        _logger.LogInformation("<{taskRunner}> Register for devices changed events ...", GetType().Name);
        _deviceService.SubscribeDeviceChanges(_subscriberName, Handle_DeviceChanged);
        registeredForEvents = true;
    }

    /// <summary>
    /// Runs until the token created here is cancelled; time-based runners compute their first due
    /// time, event-based ones fill the retry queue and subscribe before the loop starts.
    /// </summary>
    public async Task ScheduleExecution()
    {
        CancellationToken = new CancellationTokenSource();
        var isTimeBased = IsTimeBasedTask();
        if (isTimeBased)
        {
            _nextRun = GetNextExecutionTime(DateTime.Now);
            _logger.LogInformation("TaskExecution of " + GetTaskDescription() + " scheduled at " + _nextRun.ToString());
        }
        else
        {
            await InitEventBased();
        }

        while (!CancellationToken.Token.IsCancellationRequested)
        {
            try
            {
                await Schedule();
                // The delay observes the token, so Stop ends the wait at once instead of after up
                // to ten seconds.
                await Task.Delay(TimeSpan.FromSeconds(SCHEDULER_INTERVAL), CancellationToken.Token);
            }
            catch (OperationCanceledException)
            {
                // Only a cancellation of this runner's own token ends the loop; any other
                // cancellation is logged and the loop continues.
                if (CancellationToken.Token.IsCancellationRequested)
                {
                    _logger.LogDebug("Graceful exit of endless-loop.");
                    break;
                }
                else
                {
                    _logger.LogError("Potential cpu consuming exception. Must not happen!");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, message: $"Unexpected error in scheduler. NextRun was planned for <{_nextRun}>, but exit now!");
                // After an unexpected error the loop waits one interval and, for time-based
                // runners, recomputes _nextRun from now, so a run that keeps failing is not
                // retried every ten seconds.
                await Task.Delay(TimeSpan.FromSeconds(SCHEDULER_INTERVAL), CancellationToken.Token);
                if (isTimeBased)
                {
                    _nextRun = GetNextExecutionTime(DateTime.Now);
                }
            }
        }
    }

    /// <summary>
    /// Device-change callback: keeps only devices flagged as onboarded and as hub devices that also
    /// pass the tag, capability and tenant condition, with no creation-time limit, and queues them
    /// for RunUntilSuccess.
    /// </summary>
    private void Handle_DeviceChanged(IEnumerable<DeviceChangedModel> obj)
    {
        // Realy only take care of onboarded devices.
        var anyOnboardedDevice = obj.Where(x => x.MutationCode.HasFlag(DeviceMutationCode.Onboarded) && x.Device.IsMgmtHubDevice).Select(x => x.Device).Where(DeviceFilterCondition(DateTime.MinValue).Compile()).ToList();
        if (!anyOnboardedDevice.Any())
        {
            return;
        }
        _logger.LogInformation("<{deviceCount}> devices have been added: " + string.Join(",", anyOnboardedDevice.Select(x => "/S=" + x.DeviceId)), anyOnboardedDevice.Count());

        lock (_lockObj)
        {
            // All devices of one change batch share a due time five seconds from now.
            var waitingTime = DateTime.Now + TimeSpan.FromSeconds(5); // Give the device some time to settle (actually to complete certificate registration)
            foreach (var device in anyOnboardedDevice)
            {
                // A device that is already waiting keeps its entry and earlier due time.
                _eventBasedDevices.TryAdd(device.DeviceId, new WaitingDevice { DeviceId = device.DeviceId, NextExecutionTime = waitingTime });
            }
        }
    }

    /// <summary>
    /// Called by the loop every ten seconds: a due time-based task runs once and then gets its next
    /// time from now; an event-based task processes every waiting device whose time has come.
    /// </summary>
    private async Task Schedule()
    {
        if (IsTimeBasedTask())
        {
            if (DateTime.Now >= _nextRun)
            {
                await this.Run();
                // The next time is computed after the run, from the moment it ended.
                _nextRun = GetNextExecutionTime(DateTime.Now);
                _logger.LogInformation("TaskExecution of " + GetTaskDescription() + " scheduled at " + _nextRun.ToString());
            }
        }
        else
        {
            List<WaitingDevice>? dueItems = null;
            lock (_lockObj)
            {
                var now = DateTime.Now;
                // Due entries are copied and removed under the lock, so a device is handed to
                // RunUntilSuccess only once; failures are queued again with a new time.
                dueItems = _eventBasedDevices.Values.Where(x => x.NextExecutionTime <= now).ToList();
                if (dueItems.Any())
                {
                    foreach (var x in dueItems)
                    {
                        _eventBasedDevices.Remove(x.DeviceId);
                    }
                }
            }
            if (dueItems.Any())
            {
                // Devices are reloaded by id, so current data is used rather than the state seen
                // when they were queued.
                var devices = new List<Device>(_deviceService.Get(dueItems.Select(x => x.DeviceId), DeviceReadOptions.AllProperties));
                await RunUntilSuccess(devices);
            }
        }
    }

    /// <summary>
    /// Cancelling ends the ScheduleExecution loop; unsubscribing stops new onboarding events, while
    /// entries already waiting stay in the dictionary.
    /// </summary>
    public void Stop()
    {
        CancellationToken?.Cancel();
        if (registeredForEvents)
        {
            _deviceService.UnsubscribeDeviceChanges(_subscriberName);
            registeredForEvents = false;
        }
    }
}
