/*
 * Delivers admin messages to devices in a background loop and records what happened on each
 * device. Start first restores active message ids from the database. On each pass it then either
 * handles the single message named by the latest SetMessageState call or resends every active
 * message, and SetMessageState can wake it early through the shared AutoResetEvent. Each send
 * loads the message and its target devices in fresh DI scopes and sends to all devices at once,
 * collecting per-device states into a broadcast report under a lock. It then persists and
 * publishes that report over SignalR and, for user-triggered sends, writes event-log entries.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Security.Claims;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Extensions;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Hubs.DeviceState;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.EventLogging;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.AdminMessages
{
    public class AdminMessageDelegator : IAdminMessageDelegator
    {
        /// <summary>
        /// Upper bound of the wait between passes: with no trigger, every active message is sent
        /// again about every 15000 ms, so devices keep receiving it until it leaves the active set.
        /// </summary>
        private const int MESSAGE_SEND_INTERVAL = 15000; // wait 15s for another state-change
        private readonly IServiceScopeFactory _serviceScopeFactory;
        private readonly RallaRenCommunicator.RallaRen.Commands _commands;
        /// <summary>
        /// Auto-reset means one Set releases one wait and then resets, so several SetMessageState
        /// calls made while a pass is running cause only a single early pass.
        /// </summary>
        private readonly AutoResetEvent _trigger;
        private readonly IHubContext<WebAppHub, IWebAppHubClient> _hubContext;
        private readonly IMapper _mapper;
        private readonly IDeviceService _deviceService;
        private readonly IRallaRenCommunicator _rallaRenCommunicator;
        private readonly ILogger _logger;
        /// <summary>
        /// Guards report.Items, which the concurrent per-device send tasks append to; one lock
        /// instance serves every report built by this delegator.
        /// </summary>
        private readonly object _broadcastReportLock = new();
        /// <summary>
        /// Keyed by message id. A value is null from the moment SetMessageState adds the id until
        /// the first SendMessage loads the row, and after that it holds the last loaded copy, which
        /// GetMessage falls back on once the row is gone.
        /// </summary>
        private ConcurrentDictionary<int, AdminMessage> _activeMessages = new ConcurrentDictionary<int, AdminMessage>();
        /// <summary>
        /// Holds only the latest user trigger: a second SetMessageState before the loop reads it
        /// replaces the first, and only the newer id is handled in that pass, while the other id is
        /// still covered by timed passes if it is in the active set.
        /// </summary>
        private UserTrigger _userTrigger;

        public AdminMessageDelegator(
            IServiceScopeFactory scopeFactory,
            RallaRenCommunicator.RallaRen.Commands commands,
            IHubContext<WebAppHub, IWebAppHubClient> hubContext,
            IMapper mapper,
            IDeviceService deviceService,
            IRallaRenCommunicator rallaRenCommunicator,
            ILogger<AdminMessageDelegator> logger)
        {
            // Created unsignalled, so the first wait lasts the full interval unless
            // SetMessageState signals it.
            _trigger = new AutoResetEvent(false);
            this._serviceScopeFactory = scopeFactory;
            this._commands = commands;
            this._hubContext = hubContext;
            this._mapper = mapper;
            this._deviceService = deviceService;
            this._rallaRenCommunicator = rallaRenCommunicator;
            this._logger = logger;
        }

        /// <summary>
        /// Starts the AdminMessageDelegator
        /// </summary>
        /// <param name="cancellationToken">A cancellationtoken</param>
        /// <returns></returns>
        public async Task Start(CancellationToken cancellationToken)
        {
            try
            {
                // Runs once before the loop, so messages left active in the database are resent
                // after a restart without any user action.
                await RestoreMessageState();

                do
                {
                    var currentRunMessageIds = new List<int>();
                    // Takes and clears the pending trigger in one atomic step, so a trigger
                    // written concurrently by SetMessageState is either taken now or left for the
                    // next pass, never lost between read and clear.
                    var userTrigger = Interlocked.Exchange(ref _userTrigger, null);
                    try
                    {
                        // handle trigger from web-application
                        if (userTrigger != null)
                        {
                            // A user-triggered pass handles only the changed message; all other
                            // active messages wait for the next timed pass.
                            currentRunMessageIds.Add(userTrigger.MessageId);
                        }

                        // handle messages in <active> state
                        else
                        {
                            // Takes a snapshot of the keys, so ids added or removed while the
                            // sends run do not change this pass.
                            currentRunMessageIds.AddRange(_activeMessages.Keys.ToList());
                        }

                        foreach (var messageId in currentRunMessageIds)
                        {
                            // The trigger is passed along so event-log entries are written only
                            // for the message the user changed.
                            AdminMessage message = await SendMessage(messageId, userTrigger);
                            // Null means there was neither a database row nor a loaded cached
                            // copy, for example a placeholder added by SetMessageState for a row
                            // that no longer exists.
                            if (message == null)
                            {
                                _logger.LogInformation($"No reset required for inactive (deleted) message: {messageId}");
                                _activeMessages.TryRemove(messageId, out AdminMessage _);
                            }
                            else if (!message.Active)
                            {
                                // An inactive message has just been sent with the OFF action, so
                                // its id is dropped and is not resent on later timed passes.
                                if (!_activeMessages.TryRemove(messageId, out AdminMessage _))
                                {
                                    _logger.LogWarning($"Failed to remove deactivated message with id: {messageId}");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The catch covers a whole pass: one failing message ends the rest of this
                        // pass but not the loop, and the ids logged are all the ids planned for
                        // the pass.
                        _logger.LogError(ex, $"Failed to deliver active messages {string.Join(",", currentRunMessageIds)}");
                    }

                    // Returns after 15000 ms or as soon as SetMessageState signals the event; the
                    // loop condition then checks the token.
                    await _trigger.WaitOneAsync(MESSAGE_SEND_INTERVAL, cancellationToken);
                } while (!cancellationToken.IsCancellationRequested);
            }
            catch (OperationCanceledException)
            {
                // Ends the delegator quietly when cancellation surfaces as
                // OperationCanceledException from the awaited calls.
                _logger.LogWarning("AdminMessageDelegator stoppend - operation canceled");
            }
            catch (Exception ex)
            {
                // Any other exception outside the per-pass catch, such as one from
                // RestoreMessageState, ends the delegator; nothing here restarts it.
                this._logger.LogError(ex, "AdminMessageDelegator crashed");
            }
        }

        /// <summary>
        /// Activate/deactivate a message
        /// </summary>
        /// <param name="id">The database-id of the message</param>
        /// <param name="active">The new state of the message's Active-flag</param>
        /// <param name="context">The web-app HttpContext</param>
        public void SetMessageState(int id, bool active, HttpContext context)
        {
            // Only activation touches the dictionary here. Deactivation leaves the entry in place
            // so the next pass sends the OFF action and then removes it.
            if (active && !_activeMessages.ContainsKey(id))
            {
                // A null placeholder marks the id active until SendMessage replaces it with the
                // loaded row. TryAdd can still fail if the loop or another call added the id after
                // the ContainsKey check.
                if (_activeMessages.TryAdd(id, null))
                {
                    _logger.LogInformation($"Activating admin-message {id}");
                }
                else
                {
                    _logger.LogWarning($"Activating admin-message {id} failed");
                }
            }

            // Set for both activation and deactivation, replacing any trigger the loop has not yet
            // taken; the request's user and correlation id are kept for the event log.
            this._userTrigger = new UserTrigger
            {
                User = context.User,
                CorrelationId = context.Request?.Headers.FirstOrDefault(h => h.Key == "x-correlation-id").Value.ToString(),
                MessageId = id
            };
            // Wakes the loop now instead of after the rest of the interval.
            this._trigger.Set();
        }

        /// <summary>
        /// Restore messages in <active> state from the database
        /// </summary>
        /// <returns></returns>
        private async Task RestoreMessageState()
        {
            using (var scope = _serviceScopeFactory.CreateScope())
            using (var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>())
            {
                var repository = unitOfWork.GetRepository<AdminMessage>();
                // Only rows with Active set are loaded, and their values go straight into the
                // dictionary, so these ids start with loaded copies instead of null placeholders.
                var activeMessages = await repository.FindAllAsync(msg => msg.Active, true);
                activeMessages.ToList().ForEach(msg =>
                {
                    // TryAdd keeps any entry already present for the same id.
                    this._activeMessages.TryAdd(msg.Id, msg);
                });

                if (this._activeMessages.Count > 0)
                {
                    this._logger.LogInformation($"{this._activeMessages.Count} admin-messages found in <active> state on startup.");
                }
            }
        }

        /// <summary>
        /// Sends a message to all target-devices
        /// </summary>
        /// <param name="messageId">Id of the message to send</param>
        /// <param name="userTrigger">The user (if triggered by the frontend), otherwise null</param>
        /// <returns>Task</returns>
        private async Task<AdminMessage> SendMessage(int messageId, UserTrigger userTrigger)
        {
            // May return a cached copy with Active forced to false when the row was deleted; see
            // GetMessage.
            var message = await GetMessage(messageId);
            if (message != null)
            {
                _activeMessages[messageId] = message; // add possibly missing messages (e.g. on app-restart "RestoreMessageState")
            }
            else
            {
                return null;
            }

            // Queried after the message is loaded because the tenant and tag filter both come from
            // the message.
            var targetDevices = await GetTargetDevices(message);

            var report = new AdminMessageBroadcastReport
            {
                AdminMessageId = messageId,
                Active = message.Active,
                Timestamp = DateTime.Now,
            };

            using CancellationTokenSource cts = new CancellationTokenSource(1000); // stop sending after first second does not mean user can not still login with next try

            // The devices passed to the sends are the cached objects from IDeviceService, not the
            // repository rows, so the offline check below reads the cached CurrentStates.
            Dictionary<Device, Task<bool>> sendMessageTasks = new Dictionary<Device, Task<bool>>();
            _deviceService.Get(targetDevices.Select(d => d.DeviceId), DeviceReadOptions.AllProperties).ToList().ForEach(cachedDevice =>
            {
                // Every device send starts without being awaited and shares the one-second token,
                // so login and send on every device must finish within that second or be
                // cancelled; cancellation is caught inside the send methods.
                sendMessageTasks.Add(cachedDevice, TrySendMessageToDevice(cachedDevice, message, cts.Token, report));
            });

            // WhenAll does not throw for device failures, because the send method catches its
            // exceptions and returns false.
            await Task.WhenAll(sendMessageTasks.Values);

            // Success needs at least one item and every item Sent. For example, three devices with
            // Sent, Sent, Offline give false, and a message with no target devices also gives
            // false.
            report.Success = report.Items.Any() && report.Items.All(i => i.State == AdminMessageBroadcastState.Sent);
            // Runs for inactive messages too, in which case UpdateBroadcastReport only publishes
            // the report.
            await UpdateBroadcastReport(message, report);

            if (userTrigger != null)
            {
                // Timed resends write no event-log entries; only the pass that handles a user
                // trigger does.
                AddEventLogEntry(message, report, userTrigger);
            }

            return message;
        }

        private async Task<AdminMessage> GetMessage(int messageId)
        {
            using var scope = _serviceScopeFactory.CreateScope();
            using var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();

            var repository = unitOfWork.GetRepository<AdminMessage>();
            // Includes the tags because GetTargetDevices filters on them.
            var messages = await repository.FindAllAsync(msg => msg.Id == messageId, true, src => src.Include(a => a.AdminMessageTags));
            AdminMessage message = messages.FirstOrDefault();

            // If the row is gone but a loaded copy was cached, that copy is returned with Active
            // cleared, so devices receive the OFF action for the deleted message; a null
            // placeholder yields null instead.
            if (message == null && _activeMessages.TryGetValue(messageId, out AdminMessage activeMessage) && activeMessage != null)
            {
                activeMessage.Active = false;
                return activeMessage;
            }

            return message;
        }

        private void AppendBroadcastReportItem(AdminMessageBroadcastReport report, Device device, AdminMessageBroadcastState state)
        {
            lock (_broadcastReportLock)
            {
                // Each item records the device id and description together with the state, so the
                // report can be read without looking the devices up again.
                report.Items.Add(new AdminMessageBroadcastReportItem
                {
                    DeviceId = device.DeviceId,
                    State = state,
                    DeviceDescription = device.Description
                });
            }
        }

        /// <summary>
        /// Tries to send a message via RallaRen to the target-device
        /// </summary>
        /// <param name="device">The target-device to send the message to</param>
        /// <param name="message">The message to send</param>
        /// <param name="cancellationToken">A cancellationtoken</param>
        /// <param name="broadcastReport">Report with details about the processed actions</param>
        /// <returns>True on success, otherwise false</returns>
        private async Task<bool> TrySendMessageToDevice(Device device, AdminMessage message, CancellationToken cancellationToken, AdminMessageBroadcastReport broadcastReport)
        {
            try
            {
                // Checks run cheapest first: firmware, then the cached connection state, then a
                // network login, so unsupported or offline devices are reported without a login
                // attempt.
                if (!CheckFirmwareSupport(device, broadcastReport))
                {
                    _logger.LogWarning($"Admin-message delivery failed for device {device.DeviceId} - not supported by firmware-version {device.FWVersion}");
                    return false;
                }

                if (device.CurrentStates.ConnectionState == ConnectionState.Offline)
                {
                    _logger.LogWarning($"Admin-message delivery failed for device {device.DeviceId} - device offline");
                    AppendBroadcastReportItem(broadcastReport, device, AdminMessageBroadcastState.Offline);
                    return false;
                }

                // TryLogin records Offline or LoginFailed itself; on success nothing is recorded
                // until the send result below.
                bool access = await TryLogin(device, cancellationToken, broadcastReport);
                if (!access)
                {
                    _logger.LogWarning($"Admin-message delivery failed for device {device.DeviceId} - login failed");
                    return false;
                }

                // Static messages use the LINE_1 type and every other type uses PIP. The Active
                // flag picks ON or OFF, so a deactivated message goes through this same path to be
                // switched off.
                CBAdminMessageType type = message.Type == Dal.Enums.AdminMessageType.Static ? CBAdminMessageType.CB_ADMIN_MSG_TYPE_LINE_1 : CBAdminMessageType.CB_ADMIN_MSG_TYPE_PIP;
                CBAdminMessageAction action = message.Active ? CBAdminMessageAction.CB_ADMIN_MSG_ACTION_ON : CBAdminMessageAction.CB_ADMIN_MSG_ACTION_OFF;
                var trySend = await _commands.SetAdminMessage(cancellationToken, device, type, action, message.Content);
                var success = trySend == CommResults.COMM_OK;
                if (success)
                {
                    _logger.LogDebug($"Admin-message {message.Id} sent sucessfully to device {device.DeviceId}");
                }
                else
                {
                    _logger.LogWarning($"Admin-message sending to device {device.DeviceId} failed for message {message.Id}- Are AdminMessages enabled in Security settings?");
                }

                // Any result other than COMM_OK is recorded as Disabled, which matches the warning
                // above about the device's security settings.
                AppendBroadcastReportItem(broadcastReport, device, success ? AdminMessageBroadcastState.Sent : AdminMessageBroadcastState.Disabled);
                return success;
            }
            catch (Exception ex)
            {
                // Exceptions, including cancellation by the one-second token during the send, are
                // recorded as Disabled and reported as false instead of faulting WhenAll.
                AppendBroadcastReportItem(broadcastReport, device, AdminMessageBroadcastState.Disabled);
                this._logger.LogError(ex, $"Admin-message sending failed for device {device.DeviceId}");
                return false;
            }
        }

        /// <summary>
        /// Updates the broadcast-report for the message in database
        /// </summary>
        /// <param name="message">The message to update</param>
        /// <param name="report">The report</param>
        /// <returns>Task</returns>
        private async Task UpdateBroadcastReport(AdminMessage message, AdminMessageBroadcastReport report)
        {
            try
            {
                // The serialized report is compared with the stored one so that no database write
                // happens when nothing changed between passes.
                string serialized = report.ToString();
                // Reports for inactive messages are never written, only published; an unchanged
                // report is also just published.
                if (!message.Active || message.BroadcastReport == serialized)
                {
                    PublishBroadcastReport(report);
                    return;
                }

                using var scope = _serviceScopeFactory.CreateScope();
                using var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
                var repository = unitOfWork.GetRepository<AdminMessage>();

                message.BroadcastReport = serialized;
                await repository.UpdateAsync(message, message.Id);
                // Publishes only if the save changed at least one row; with a count of 0 the new
                // report is not sent to clients.
                var count = await unitOfWork.SaveChangesAsync();
                if (count > 0)
                {
                    PublishBroadcastReport(report);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so a database or SignalR error does not break the send
                // pass.
                _logger.LogError(ex, "Failed to persist / publish broadcast-report");
            }
        }

        /// <summary>
        /// Adds an entry to the application event log
        /// </summary>
        /// <param name="message">The sent message</param>
        /// <param name="report">The result of the broadcast with details about the targets</param>
        /// <param name="trigger">The user who triggered sending the message resp. the user that activated/deactivated a message</param>
        private void AddEventLogEntry(AdminMessage message, AdminMessageBroadcastReport report, UserTrigger trigger)
        {
            try
            {
                using var scope = this._serviceScopeFactory.CreateScope();
                IEventLogger eventLogger = scope.ServiceProvider.GetRequiredService<IEventLogger>();
                // The three arrays built below are index-aligned: entry i of deviceIds, states and
                // messages all describe report item i.
                var items = report.Items.ToList();
                var deviceIds = items.Select(i => i.DeviceId).ToArray();
                // Only Sent counts as Ok; every other state is Failed.
                var states = items.Select(i => i.State == AdminMessageBroadcastState.Sent ? Dal.Enums.EventResult.Ok : Dal.Enums.EventResult.Failed).ToArray();
                // Sent and any state not listed fall to the default arm and get no explanatory
                // text.
                var messages = items.Select(i => i.State switch
                {
                    AdminMessageBroadcastState.NotSent => "Not sent",
                    AdminMessageBroadcastState.LoginFailed => "Login failed",
                    AdminMessageBroadcastState.Offline => "Offline",
                    AdminMessageBroadcastState.FirmwareVersionInvalid => "FW version invalid",
                    AdminMessageBroadcastState.Disabled => "Admin-Message disabled",
                    _ => string.Empty
                }).ToArray();
                int maxContentLength = 30;
                // For example, a 45-character content becomes its first 30 characters plus "...",
                // 33 characters in all; content of 30 characters or fewer is kept as is.
                string shortContent = message.Content.Length <= maxContentLength ? message.Content : message.Content.Substring(0, maxContentLength) + "...";

                // The trigger is Frontend because SendMessage calls this only for user-triggered
                // passes; the action follows the message's Active flag.
                eventLogger.AddBulk(
                    deviceIds,
                    message.Active ? Dal.Enums.UserAction.AdminMessageActivated : Dal.Enums.UserAction.AdminMessageDeactivated,
                    Dal.Enums.EventTrigger.Frontend,
                    states,
                    shortContent,
                    messages,
                    trigger.User,
                    trigger.CorrelationId);
            }
            catch (Exception ex)
            {
                // Swallows logging failures so they do not fail the pass or the loop.
                _logger.LogError(ex, "Failed to write event-log entry");
            }
        }

        /// <summary>
        /// Publishes information about the broadcast from an admin-message to signalR
        /// </summary>
        /// <param name="report">The information to publish</param>
        private void PublishBroadcastReport(AdminMessageBroadcastReport report)
        {
            // Maps the report to its DTO shape, then broadcasts it to every connected SignalR
            // client.
            AdminMessageBroadcastReportDto broadcastReport = this._mapper.Map<AdminMessageBroadcastReportDto>(report);
            this._hubContext.Clients.All.OnAdminMessageBroadcastReportUpdated(broadcastReport);
        }

        /// <summary>
        /// Gets all target-device for the given message
        /// </summary>
        /// <param name="message">The message to send to it's target devices</param>
        /// <returns>A list of devices</returns>
        private async Task<List<Device>> GetTargetDevices(AdminMessage message)
        {
            // A null or empty tag list turns the tag filter off, so the message then targets every
            // matching device of its tenant.
            bool tagFilter = message.AdminMessageTags?.Count() > 0;
            using var scope = this._serviceScopeFactory.CreateScope();
            using var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();

            var repository = unitOfWork.GetRepository<Device>();
            // Limited to devices that have metadata and belong to the message's tenant; the device
            // service's default sorting and MaxDeviceCount are passed along to the query.
            var allDevices = await repository.FindAllAsync(
                d => d.DeviceMeta != null && d.DeviceMeta.TenantId == message.TenantId,
                true,
                src => src
                    .Include(a => a.DeviceMeta.DeviceMetaTags)
                    .Include(a => a.DeviceType),
                this._deviceService.GetDefaultSorting(),
                this._deviceService.MaxDeviceCount());

            // With tags, a device stays only if it shares at least one TagId: message tags {3, 7}
            // keep a device tagged {7} and drop one tagged {2} or untagged.
            var devices = allDevices
                .Where(d => !tagFilter || message.AdminMessageTags.Select(t => t.TagId).Intersect(d.DeviceMeta?.DeviceMetaTags.Select(dt => dt.TagId)).Any())
                .ToList();

            // Keeps only devices that the device service returns and marks IsCB; a device the
            // service does not return counts as false and is dropped.
            devices = devices
                .Where(d => this._deviceService.Get(d.DeviceId, DeviceReadOptions.AllProperties)?.IsCB ?? false)
                .ToList();

            return devices;
        }

        /// <summary>
        /// Gets if the given device does support admin-messages
        /// </summary>
        /// <param name="device">The device to check</param>
        /// <returns>True if supported by FW-version, otherwise false</returns>
        private bool CheckFirmwareSupport(Device device, AdminMessageBroadcastReport broadcastReport)
        {
            bool support = FWHelper.SupportsAdminMessages(device);
            if (!support)
            {
                // Records FirmwareVersionInvalid here, so the caller only logs the failure and
                // returns.
                AppendBroadcastReportItem(broadcastReport, device, AdminMessageBroadcastState.FirmwareVersionInvalid);
            }

            return support;
        }

        /// <summary>
        /// Tries to open an http-connection to the target-device by authenticating against with username/password or certificate when mandatory
        /// </summary>
        /// <param name="device">The target-device</param>
        /// <param name="cancelationToken">A cancelationToken</param>
        /// <param name="broadcastReport">The target-net's broadcast-report</param>
        /// <returns>True on success, otherwise false</returns>
        private async Task<bool> TryLogin(Device device, CancellationToken cancelationToken, AdminMessageBroadcastReport broadcastReport)
        {
            try
            {
                // Enables both the persisted-password and the default-password fallbacks for this
                // access check.
                var loginParams = new RallaRenCommunicator.LoginCredentials
                {
                    WithPersistedPasswordFallback = true,
                    WithDefaultPasswordFallback = true
                };

                var connectResult = await _rallaRenCommunicator.EnsureAccessPermitted(cancelationToken, device, loginParams);
                // Offline and IPUnreachable both count as Offline in the report. Granted records
                // nothing because the send adds the final item, and every other result counts as
                // LoginFailed.
                switch (connectResult)
                {
                    case RallaRenCommunicator.AccessPermittedResult.Offline:
                    case RallaRenCommunicator.AccessPermittedResult.IPUnreachable:
                        AppendBroadcastReportItem(broadcastReport, device, AdminMessageBroadcastState.Offline);
                        break;

                    case RallaRenCommunicator.AccessPermittedResult.Granted:
                        break;

                    default:
                        AppendBroadcastReportItem(broadcastReport, device, AdminMessageBroadcastState.LoginFailed);
                        break;
                }

                return connectResult == RallaRenCommunicator.AccessPermittedResult.Granted;
            }
            catch (Exception ex)
            {
                // An exception, including cancellation by the one-second token, is only logged
                // here and makes the login count as failed.
                this._logger.LogError(ex, $"Admin-message delivery failed due to invalid login-attemp for device {device.DeviceId}");
                return false;
            }
        }
    }
}
