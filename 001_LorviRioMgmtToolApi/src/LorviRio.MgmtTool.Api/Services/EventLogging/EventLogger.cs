using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using System.Linq.Expressions;
using System.Security.Claims;
using LorviRio.MgmtTool.Api.Dto.Request;
using LorviRio.MgmtTool.Api.Hubs.DeviceState;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Const;

namespace LorviRio.MgmtTool.Api.Services.EventLogging;

public class EventLogDeviceInfo
{
    public string SerialNumber { get; set; }
    public string? Description { get; set; }
    public string FWVersion { get; set; }
    public EventResult State { get; set; }
    public int? ErrorCode { get; set; }
}

/// <summary>
/// db: event log manager. abstracts the db access for event log items
/// </summary>
public class EventLogger : IEventLogger
{
    private readonly IEventQueue _eventQueue;
    private readonly IEventCounter _eventCounter;
    private readonly IDeviceService _deviceService;
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly IHubContext<WebAppHub, IWebAppHubClient> _hubContext;
    private readonly IUnitOfWork _unitOfWork;

    public EventLogger(
        IEventQueue eventQueue,
        IEventCounter eventCounter,
        IDeviceService deviceService,
        IHttpContextAccessor contextAccessor,
        IHubContext<WebAppHub, IWebAppHubClient> hubContext,
        IUnitOfWork unitOfWork)
    {
        _eventQueue = eventQueue;
        _eventCounter = eventCounter;
        _deviceService = deviceService;
        _contextAccessor = contextAccessor;
        _hubContext = hubContext;
        _unitOfWork = unitOfWork;
    }

    private string? GetUsername(ClaimsPrincipal? user)
    {
        // Matches the claim type "name" in any letter case and takes the first such claim; null
        // when there is no principal or no such claim.
        return user?.Claims?.FirstOrDefault(x => x.Type.Equals("name", StringComparison.OrdinalIgnoreCase))?.Value;
    }

    /// <summary>
    /// A non-empty CorrelationId on the passed context wins; otherwise the x-correlation-id request
    /// header is read, and the key must match exactly in case.
    /// </summary>
    private string? GetCorrelationId(UserActionContext? actionContext)
    {
        // Priority: explicit context passed in
        if (!string.IsNullOrEmpty(actionContext?.CorrelationId))
        {
            return actionContext.CorrelationId;
        }

        // Fallback: HTTP HeaderL x-correlation-id
        return _contextAccessor.HttpContext?.Request?.Headers?.FirstOrDefault(h => h.Key == "x-correlation-id").Value.ToString();
    }

    /// <summary>
    /// The single result and error message become one-element arrays, so index 0 lines up with the
    /// one device id.
    /// </summary>
    public void Add(string deviceId, UserAction action, EventTrigger trigger, EventResult result, string infoMessage = "", string errorMessage = "", UserActionContext? actionContext = null)
    {
        // Delegate to bulk add with a single device
        AddBulk(
            new[] { deviceId },
            action,
            trigger,
            new[] { result },
            infoMessage,
            new[] { errorMessage },
            actionContext?.User,
            GetCorrelationId(actionContext)
        );
    }

    public void AddBulk(string[] deviceIds, UserAction action, EventTrigger trigger, EventResult[] results, string infoMessage, string[] errorMessages, UserActionContext? actionContext = null)
    {
        AddBulk(deviceIds, action, trigger, results, infoMessage, errorMessages, actionContext?.User, GetCorrelationId(actionContext));
    }

    /// <summary>
    /// results is read by each device's position in deviceIds, so it needs an entry for every id.
    /// errorMessages may be null or shorter, and missing entries give a null message. With
    /// duplicate ids, IndexOf returns the first position, so every copy gets that entry's result.
    /// </summary>
    public void AddBulk(string[] deviceIds, UserAction action, EventTrigger trigger, EventResult[] results, string infoMessage, string[] errorMessages, ClaimsPrincipal? user, string? correlationId)
    {
        // If not explicit ClaimPricipal passed, try http context
        user ??= _contextAccessor.HttpContext?.User;
        var userName = GetUsername(user);

        // Determine overall result: Success only if all device results are Success
        bool hasError = results.Any(r => r == EventResult.Error);
        // Error plus Success gives PartialSuccess, Error alone gives Error, and anything else
        // gives Success. For example, [Success, Error] is PartialSuccess, [Error, Error] is Error,
        // and an empty array is Success.
        bool hasSuccess = results.Any(r => r == EventResult.Success);
        var result = hasError && hasSuccess
            ? EventResult.PartialSuccess
            : hasError
                ? EventResult.Error
                : EventResult.Success;

        // Target is the serial number of device when only one device passed in, else empty
        var target = deviceIds.Length == 1 ? deviceIds[0] : string.Empty;

        // Get device details for logging
        var devices = _deviceService.Get(deviceIds, DeviceReadOptions.AllProperties).ToList();

        // Create event log item with device data embedded
        var eventLogItem = new EventLog
        {
            ExecutionDate = DateTime.UtcNow,
            CorrelationId = correlationId,
            UserAction = action,
            Result = result,
            Trigger = trigger,
            TriggerInfo = infoMessage,
            UserName = userName,
            Target = target,
            AffectedDevices = deviceIds.Length,
            // each device with the index of its own id and result (the device service returns them sorted)
            DeviceLogs = devices.Zip(devices.Select(d => Array.IndexOf(deviceIds, d.DeviceId)), (device, index) => new EventLogDevice
            {
                SerialNumber = device.SerialNumber,
                IpAddress = device.IpAddress,
                Description = device.Description,
                FWVersion = device.FWVersion,
                TenantId = device.DeviceMeta?.TenantId ?? TenantConst.UNASSIGNED_TENANT_ID,
                State = results[index],
                ErrorMessage = index < (errorMessages?.Length ?? 0) ? errorMessages[index] : null
            }).ToArray()
        };

        // Nothing is saved here; the item is only handed to the queue. AffectedDevices counts
        // every requested id, even ids the device service did not return, which get no DeviceLogs
        // entry.
        _eventQueue.Enqueue(eventLogItem);
    }

    /// <summary>
    /// Takes the user and correlation id only from the current HTTP request. The passed device logs
    /// are stored as given, and their states drive the overall result.
    /// </summary>
    public void AddDeviceLogs(UserAction action, EventTrigger trigger, EventLogDevice[] eventLogDevices, string infoMessage = "")
    {
        // Get username
        var userName = GetUsername(_contextAccessor.HttpContext?.User);

        // Determine overall result: Success only if all device results are Success
        bool hasError = eventLogDevices.Any(d => d.State == EventResult.Error);
        bool hasSuccess = eventLogDevices.Any(d => d.State == EventResult.Success);
        // Same aggregation as in AddBulk: mixed Error and Success gives PartialSuccess, and an
        // empty array gives Success.
        var result = hasError && hasSuccess
            ? EventResult.PartialSuccess
            : hasError
                ? EventResult.Error
                : EventResult.Success;

        // Target is the serial number of device when only one device passed in, else empty
        var target = eventLogDevices.Length == 1 ? eventLogDevices[0].SerialNumber : string.Empty;

        // Create event log item with device logs
        var eventLogItem = new EventLog
        {
            ExecutionDate = DateTime.UtcNow,
            CorrelationId = GetCorrelationId(null),
            UserAction = action,
            Result = result,
            Trigger = trigger,
            TriggerInfo = infoMessage,
            UserName = userName,
            Target = target,
            AffectedDevices = eventLogDevices.Length,
            DeviceLogs = eventLogDevices
        };

        _eventQueue.Enqueue(eventLogItem);
    }

    /// <summary>
    /// Sets the read acknowledge flag for a specific event log entry or all entries.
    /// </summary>
    /// <param name="ids">Set null or empty for setting for all entries - otherwise only the specific entries are updated</param>
    /// <param name="readAck">The read acknowledge</param>
    /// <returns>True if everything fine - otherwise false</returns>
    public async Task<bool> SetReadAck(int[] ids, bool readAck)
    {
        // Get repository
        var eventLogItemRepo = _unitOfWork.GetRepository<EventLog>();

        // Get complete collection - depending on selection of single by id or all items
        var eventLogItems = ids is not null && ids.Any()
                ? await eventLogItemRepo.FindAllAsync(e =>
                    ids.Contains(e.Id) && e.ReadAcknowledge != readAck)
                : await eventLogItemRepo.FindAllAsync(e =>
                    e.ReadAcknowledge != readAck);

        // Change all event log entries
        eventLogItems.ToList().ForEach(e => e.ReadAcknowledge = readAck);

        // Save changes
        if (await _unitOfWork.SaveChangesAsync() > 0)
        {
            // Notify all clients about the change
            await _hubContext.Clients.All.OnEventLogReadAckUpdated(new EventLogReadAckDto()
            {
                // Prepare list of event log entries to update on the client side
                Ids = eventLogItems.Select(e => e.Id).ToArray(),
                ReadAcknowledge = readAck
            });

            await _eventCounter.Update(false);

            return true;
        }

        // Only entries whose flag differs are loaded. When all of them already match, nothing is
        // saved, no client is notified, and false is returned even though the requested state
        // holds.
        return false;
    }
}
