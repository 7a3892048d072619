/*
 * Runs a user action on a set of devices and reports the outcome. A processor is resolved for the
 * action. Under one lock, the devices are loaded and checked: the run is rejected if the processor
 * needs the devices online or not busy and any device fails that check. If it passes, the devices
 * are moved to Busy. Outside the lock, the processor runs under a timeout, and event log entries
 * may be written. Any exception becomes a failure result for each device, and the result is pushed
 * to the requesting SignalR connection when one is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Hubs.DeviceState;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.EventLogging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing
{
    public class ActionDelegator : IActionDelegator
    {
        private readonly IDeviceService _deviceService;
        private readonly IHubContext<WebAppHub, IWebAppHubClient> _hubContext;
        private readonly ILogger<ActionDelegator> _logger;
        private readonly ProcessorResolver _processorResolver;
        /// <summary>
        /// All Run calls on this instance share this lock, so checking device states and moving
        /// devices to Busy happen as one step. Two concurrent runs cannot both see a device as free
        /// and both claim it.
        /// </summary>
        private readonly object _actionLock = new();
        private readonly IDeviceStateService _deviceStateService;
        private readonly IEventLogger _eventLogger;

        public ActionDelegator(
            ILogger<ActionDelegator> logger,
            IDeviceService deviceService,
            IDeviceStateService deviceStateService,
            IHubContext<WebAppHub, IWebAppHubClient> hubContext,
            IServiceScopeFactory scopeFactory,
            ProcessorResolver processorResolver,
            IEventLogger eventLogger
        )
        {
            _deviceService = deviceService;
            _deviceStateService = deviceStateService;
            _hubContext = hubContext;
            _logger = logger;
            _processorResolver = processorResolver;
            _eventLogger = eventLogger;
        }


        /// <summary>
        /// Returns null when the online or busy check rejects the run. Otherwise it returns the
        /// processor's results, or one failure per device id if an exception is thrown.
        /// forceExecution is passed to the state service for both the busy check and the Busy
        /// transition. eventLogging only controls WriteEventLog; the error entries written on the
        /// exception path are written either way.
        /// </summary>
        public async Task<List<ProcessorResult>> Run(UserAction action, UserActionContext context, bool forceExecution = false, bool eventLogging = true)
        {
            string clientConnectionId = context?.ConnectionId;
            Guid? actionId = context?.ActionId;
            var deviceIds = context.DeviceIds;


            // The resolved processor's IsOnlineRequired and IsBusyDuringAction flags decide which
            // checks and which state change run below.
            var processor = _processorResolver(action);

            lock (_actionLock)
            {
                // The list is materialized once, so the checks and the transition that follow
                // reuse the same devices instead of querying the device service again.
                IEnumerable<Device> selectedDevices = GetSelectedDevices(deviceIds);
                _logger.LogInformation("{Action} Running on devices {Devices}", action, string.Join(", ", selectedDevices.Select(d => d.Key)));

                if (!ValidateDevicesOnline(processor, selectedDevices, clientConnectionId, actionId, action))
                    return null;
                if (!ValidateDevicesNotBusy(processor, selectedDevices, clientConnectionId, actionId, action, forceExecution))
                    return null;

                // This runs inside the same lock as the checks, so no other run can claim these
                // devices between validation and the Busy transition.
                TransitionDevicesToBusy(processor, selectedDevices, action, forceExecution);
            }

            // The timeout covers the whole processor run. The token source is disposed when Run
            // returns.
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(processor.TotalTimeoutMilliseconds));
            List<ProcessorResult> processorResults;
            try
            {
                // Any exception from Start lands in the catch below. WriteEventLog catches its own
                // errors, so a logging failure cannot turn good results into failures.
                processorResults = await processor.Start(cts.Token, context.Payload, context);

                if (eventLogging)
                {
                    WriteEventLog(processorResults, action, context.Payload, context);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Action} Unexpected error delegating to {Processor} for devices {Devices}", action, processor, string.Join(',', deviceIds));
                // Example: device ids "a" and "b" with an exception message "X" give two results.
                // Each has Success false, code ActionFailed and message "X". Two Error event
                // entries are also written.
                processorResults = CreateAggregatedFailureResults(deviceIds, ex, action);
            }

            // The response is published on both the success path and the exception path.
            await PublishUserActionResponse(clientConnectionId, actionId, action, processorResults);

            return processorResults;
        }

        private IEnumerable<Device> GetSelectedDevices(IEnumerable<string> deviceIds)
        {
            return _deviceService.Get(deviceIds, DeviceReadOptions.AllProperties).ToList();
        }

        private bool ValidateDevicesOnline(IActionProcessor processor, IEnumerable<Device> devices, string connectionId, Guid? actionId, UserAction action)
        {
            if (!processor.IsOnlineRequired)
                return true;

            // Only devices whose state is exactly Offline are rejected; any other connection state
            // passes.
            var offlineDevices = devices.Where(d => d.CurrentStates.ConnectionState == ConnectionState.Offline).ToList();
            if (!offlineDevices.Any())
                return true;

            // With no connection id, a rejection is only logged and signalled by Run returning
            // null.
            if (!string.IsNullOrEmpty(connectionId))
            {
                NotifyClient(
                    connectionId,
                    actionId,
                    ApiResponseCode.DeviceNotReachable,
                    devices,
                    offlineDevices);
            }

            _logger.LogWarning("{Action} Skipped because devices offline: {Devices}", action, string.Join(", ", offlineDevices.Select(d => d.DeviceId)));
            return false;
        }

        private bool ValidateDevicesNotBusy(IActionProcessor processor, IEnumerable<Device> devices, string connectionId, Guid? actionId, UserAction action, bool forceExecution)
        {
            if (!processor.IsBusyDuringAction)
                return true;

            // The state service decides for each device whether the Busy trigger is allowed for
            // this action, taking forceExecution into account.
            var busyDevices = devices.Where(d => !_deviceStateService.IsUserActionAllowed(Trigger.Busy, d, action, forceExecution)).ToList();
            if (!busyDevices.Any())
                return true;

            if (!string.IsNullOrEmpty(connectionId))
            {
                NotifyClient(connectionId, actionId, ApiResponseCode.DevicesBusy, devices, busyDevices);
            }

            _logger.LogWarning("{Action} Skipped because devices busy: {Devices}", action, string.Join(", ", busyDevices.Select(d => d.DeviceId)));
            return false;
        }

        private void TransitionDevicesToBusy(IActionProcessor processor, IEnumerable<Device> devices, UserAction action, bool forceExecution)
        {
            if (!processor.IsBusyDuringAction)
                return;

            foreach (var device in devices)
            {
                // A device that does not reach Busy is only logged; the action still runs on it.
                if (_deviceStateService.RequestStateTransition(Trigger.Busy, device, action, force: forceExecution) != OperatingState.Busy)
                {
                    _logger.LogWarning(device.LOG_FORMAT + "{Action} Failed to set device state to Busy", action);
                }
            }
        }

        private List<ProcessorResult> CreateAggregatedFailureResults(IEnumerable<string> deviceIds, Exception ex, UserAction action)
        {
            // Writes one Error entry per device id, each carrying the exception message, with no
            // action context.
            _eventLogger.AddBulk(deviceIds.ToArray(), action, EventTrigger.User, deviceIds.Select(_ => EventResult.Error).ToArray(), errorMessages: deviceIds.Select(x => ex.Message).ToArray(), actionContext: null);

            return deviceIds.Select(id => new ProcessorResult(id, false)
            {
                ResponseCode = ApiResponseCode.ActionFailed,
                ResponseMessage = ex.Message
            }).ToList();
        }

        private ApiResponse BuildApiResponse(List<ProcessorResult> results, UserAction action)
        {
            // Priority: any deep power-down failure wins. Otherwise the first non-None code from
            // any result is used, including from successful results. If there is none, the code is
            // ActionFailed when something failed, else ActionCompleted. Example: results (success,
            // None) and (failure, None) give ActionFailed; two successes with None give
            // ActionCompleted.
            var failures = results.Where(r => !r.Success).ToList();

            // Check if any failure is due to deep power-down mode
            var deepPowerDownFailure = failures.FirstOrDefault(r => r.ResponseCode == ApiResponseCode.DeepPowerDownModeActive);
            if (deepPowerDownFailure is not null)
            {
                _logger.LogInformation("{Action} Response={ResponseCode} because deep power-down mode active for {Devices}", action, deepPowerDownFailure.ResponseCode, string.Join(',', failures.Select(r => r.DeviceId)));
                // This response lists only the failed device ids, not all of them.
                return new ApiResponse(ApiResponseCode.DeepPowerDownModeActive, failures.Select(r => r.DeviceId).ToArray())
                {
                    ConcatParams = true
                };
            }

            var firstError = results.FirstOrDefault(r => r.ResponseCode != ApiResponseCode.None)?.ResponseCode;
            ApiResponseCode responseCode = failures.Any() ? firstError ?? ApiResponseCode.ActionFailed : firstError ?? ApiResponseCode.ActionCompleted;
            // This response lists every result's device id, successful or not.
            return new ApiResponse(responseCode, results.Select(r => r.DeviceId).ToArray());
        }

        private async Task PublishUserActionResponse(string connectionId, Guid? actionId, UserAction action, List<ProcessorResult> results)
        {
            // With no connection id nothing is sent, although the results are still returned by
            // Run.
            if (string.IsNullOrEmpty(connectionId))
                return;

            var apiResponse = BuildApiResponse(results, action);
            _logger.LogDebug("{Action} ({ActionId}) Publish {ResponseCode} for devices {Devices}", action, actionId, apiResponse.Code, string.Join(",", results.Select(x => x.DeviceId)));
            // The overall Success is true only when the summary code is ActionCompleted. If a
            // successful result carries some other non-None code, the run is reported
            // unsuccessful.
            await _hubContext.Clients.Client(connectionId).OnUserActionResponse(new UserActionResponseDto
            {
                ActionId = actionId,
                ApiResponse = apiResponse,
                Success = apiResponse.Code == ApiResponseCode.ActionCompleted,
                DeviceResponses = results.Select(r => new UserActionDeviceResponseDto
                {
                    DeviceId = r.DeviceId,
                    Success = r.Success,
                    ResponseCode = r.ResponseCode,
                    ResponseMessage = r.ResponseMessage,
                }).ToArray()
            });
        }

        private void NotifyClient(string connectionId, Guid? actionId, ApiResponseCode responseCode, IEnumerable<Device> allDevices, IEnumerable<Device> affectedDevices)
        {
            // Materialized once so the Contains lookup below does not re-enumerate the affected
            // devices for each device.
            string[] affectedDeviceIds = affectedDevices.Select(d => d.DeviceId).ToArray();

            // Every selected device gets an entry: affected devices fail with the given code, and
            // all others are reported OK.
            var deviceResponses = allDevices.Select(d =>
            {
                var adr = new UserActionDeviceResponseDto { DeviceId = d.DeviceId };
                if (affectedDeviceIds.Contains(d.DeviceId))
                {
                    adr.Success = false;
                    adr.ResponseCode = responseCode;
                }
                else
                {
                    adr.Success = true;
                    adr.ResponseCode = ApiResponseCode.OK;
                }
                return adr;
            }).ToArray();

            // The summary carries only the affected ids, and Success is fixed to false because
            // this path is used only for rejections.
            _hubContext.Clients.Client(connectionId).OnUserActionResponse(new UserActionResponseDto
            {
                ActionId = actionId,
                ApiResponse = new ApiResponse(responseCode, affectedDeviceIds),
                Success = false,
                DeviceResponses = deviceResponses,
            });
        }

        private void WriteEventLog(List<ProcessorResult> processorResults, UserAction action, object payload, UserActionContext actionContext)
        {
            try
            {
                // Only results flagged WriteEventLog are recorded; a null or empty list writes
                // nothing.
                var eventLoggableResults = processorResults?.Where(r => r.WriteEventLog)?.ToList();
                if (eventLoggableResults == null || !eventLoggableResults.Any())
                    return;

                string eventLogInfo = ExtractEventLogInfo(payload);

                // The trigger is System when there is no connection id and User otherwise. The
                // result and message arrays follow the same order as deviceIds.
                _eventLogger.AddBulk(
                    deviceIds: eventLoggableResults.Select(r => r.DeviceId).ToArray(),
                    action: action,
                    trigger: string.IsNullOrEmpty(actionContext?.ConnectionId) ? EventTrigger.System : EventTrigger.User,
                    results: eventLoggableResults.Select(r => r.Success ? EventResult.Success : EventResult.Error).ToArray(),
                    infoMessage: eventLogInfo,
                    errorMessages: eventLoggableResults.Select(r => r.ResponseMessage).ToArray(),
                    actionContext: actionContext
                );
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so that a logging failure never reaches Run's
                // catch.
                _logger.LogError(ex, "Failed to write event log for action {Action}", action);
            }
        }

        private string ExtractEventLogInfo(object payload)
        {
            if (payload == null)
                return null;

            try
            {
                // Check if payload implements IActionPayload (for single item)
                if (payload is IActionPayload actionPayload)
                {
                    return actionPayload.GetEventLogInfo();
                }

                // Check if payload is a collection of IActionPayload (for bulk operations)
                if (payload is IActionPayload[] actionPayloads && actionPayloads.Any())
                {
                    // For bulk operations, return info from the first item
                    return actionPayloads.First().GetEventLogInfo();
                }

                // Any other type, including an empty IActionPayload array, yields no info.
                _logger.LogDebug("Payload of type {Type} does not implement IActionPayload", payload.GetType().Name);
                return null;
            }
            catch (Exception ex)
            {
                // An exception from GetEventLogInfo is logged as a warning and gives null info, so
                // event logging still goes ahead.
                _logger.LogWarning(ex, "Failed to extract event log info from payload type {Type}", payload.GetType().Name);
                return null;
            }
        }
    }
}
