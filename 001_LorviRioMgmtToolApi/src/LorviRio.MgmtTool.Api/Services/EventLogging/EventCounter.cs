/*
 * Keeps in-memory counts of event-log entries, overall and per tenant, for all and for unread
 * entries, and pushes summaries to web-app clients over SignalR. Add increments the counts for one
 * newly written entry, while Update and Delete recount from the database. Each change is followed
 * by Publish, which sends one summary to clients with access to all tenants and a filtered summary
 * to each client limited to specific tenants. A client that connects gets its summary through
 * ApplyToClient. Every read and write of the counts goes through one semaphore.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Hubs.DeviceState;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.EventLogging;

/// <summary>
/// Keeps the number of event-log entries (all and unread) per tenant and publishes them to the web-app
/// </summary>
public class EventCounter : IEventCounter
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IHubContext<WebAppHub, IWebAppHubClient> _hubContext;
    private readonly ILogger<EventCounter> _logger;
    /// <summary>
    /// Guards the four count fields; GetSummary takes it unless its caller already holds it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private int _totalCount;
    private int _unreadCount;
    /// <summary>
    /// Keyed by tenant id; a tenant appears only once it has at least one entry (one unread entry,
    /// for _unread).
    /// </summary>
    private Dictionary<int, TenantCountInfo> _total = new();
    private Dictionary<int, TenantCountInfo> _unread = new();

    public EventCounter(IServiceScopeFactory scopeFactory, IHubContext<WebAppHub, IWebAppHubClient> hubContext,
        IHubClientInfoProvider hubClientInfoProvider, ILogger<EventCounter> logger)
    {
        _scopeFactory = scopeFactory;
        _hubContext = hubContext;
        _logger = logger;
        hubClientInfoProvider.SubscribeClientConnection(ApplyToClient);
    }

    /// <summary>
    /// With null tenantIds it returns the global counts, otherwise it sums over the given tenants;
    /// e.g. totals {1: 3, 2: 5} with tenantIds [2] give TotalCount 5. ShowNotification is true when
    /// any included tenant has a flagged unread entry.
    /// </summary>
    public async Task<EventLogSummaryDto?> GetSummary(bool aquireReadLock = true, List<int>? tenantIds = null)
    {
        // False is only correct while the caller holds _lock: SemaphoreSlim is not reentrant, so
        // taking it again would deadlock.
        if (aquireReadLock)
            await _lock.WaitAsync();
        try
        {
            if (tenantIds == null)
            {
                return new EventLogSummaryDto
                {
                    TotalCount = _totalCount,
                    UnreadCount = _unreadCount,
                    ShowNotification = _unread.Values.Any(t => t.ShowNotifications)
                };
            }

            var unread = _unread.Where(t => tenantIds.Contains(t.Key)).Select(t => t.Value).ToList();
            return new EventLogSummaryDto
            {
                TotalCount = _total.Where(t => tenantIds.Contains(t.Key)).Sum(t => t.Value.Count),
                UnreadCount = unread.Sum(t => t.Count),
                ShowNotification = unread.Any(t => t.ShowNotifications)
            };
        }
        finally
        {
            if (aquireReadLock)
                _lock.Release();
        }
    }

    public async Task Add(EventLog log)
    {
        await _lock.WaitAsync();
        try
        {
            // Any result other than Succeeded flags the tenants of this entry, if it is unread.
            var notify = log.Result != EventResult.Succeeded;
            _totalCount++;
            if (!log.ReadAcknowledge)
                _unreadCount++;
            // Distinct, so an entry with several devices of one tenant counts once for that
            // tenant; an entry without device logs changes only the global counts.
            foreach (var tenantId in log.DeviceLogs?.Select(d => d.TenantId).Distinct() ?? [])
            {
                Increment(_total, tenantId, false);
                if (!log.ReadAcknowledge)
                    Increment(_unread, tenantId, notify);
            }
        }
        finally
        {
            _lock.Release();
        }
        // Published after the lock is released, because GetSummary takes it again.
        await Publish();
    }

    /// <summary>
    /// Counts the entries in the database again
    /// </summary>
    /// <param name="reset">True: clears the notification flags, otherwise they are kept for tenants with unread entries</param>
    public async Task Update(bool reset = false)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            var eventLogs = unitOfWork.GetDbSetRaw<EventLog>();
            var totalCount = await eventLogs.CountAsync();
            var unreadCount = await eventLogs.CountAsync(e => !e.ReadAcknowledge);
            // Distinct over tenant and entry id, so an entry counts once per tenant even with
            // several device rows.
            var tenantLogs = await unitOfWork.GetDbSetRaw<EventLogDevice>()
                .Select(d => new { d.TenantId, d.EventLogId, d.EventLog.ReadAcknowledge })
                .Distinct()
                .ToListAsync();

            // The queries run outside the lock, and only the swap to the new values is guarded.
            await _lock.WaitAsync();
            try
            {
                _totalCount = totalCount;
                _unreadCount = unreadCount;
                _total = tenantLogs.GroupBy(t => t.TenantId).ToDictionary(g => g.Key, g => new TenantCountInfo(g.Count()));
                // Unless reset is true, flags carry over from the previous dictionary; e.g. tenant
                // 4, flagged before and still unread, stays flagged, while a tenant with no unread
                // entries drops out.
                _unread = tenantLogs.Where(t => !t.ReadAcknowledge).GroupBy(t => t.TenantId).ToDictionary(g => g.Key,
                    g => new TenantCountInfo(g.Count(), !reset && _unread.TryGetValue(g.Key, out var old) && old.ShowNotifications));
            }
            finally
            {
                _lock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Counting event-log entries failed");
            // On failure the old counts stay and nothing is published.
            return;
        }
        await Publish();
    }

    public Task Delete(int[]? ids = null)
    {
        // the deleted entries are gone from the database: count again
        return Update();
    }

    private static void Increment(Dictionary<int, TenantCountInfo> counts, int tenantId, bool notify)
    {
        if (counts.TryGetValue(tenantId, out var info))
        {
            info.Count++;
            info.ShowNotifications |= notify;
        }
        else
        {
            counts[tenantId] = new TenantCountInfo(1, notify);
        }
    }

    private async Task Publish()
    {
        try
        {
            // Clients limited to specific tenants each get their own summary, sent one after
            // another.
            await _hubContext.Clients.Clients(WebAppHub.GetClientsWithAllTenantAccess()).OnEventLogUpdated(await GetSummary());
            foreach (var clientRegistration in WebAppHub.GetRegistrationsForSpecificTenantAccess())
            {
                await _hubContext.Clients.Client(clientRegistration.ConnectionId).OnEventLogUpdated(await GetSummary(true, clientRegistration.TenantIds));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Publishing event-log summary failed");
        }
    }

    /// <summary>
    /// async void because it serves as the connection callback; exceptions are caught here since
    /// none can reach the caller.
    /// </summary>
    private async void ApplyToClient(ClientRegistration clientRegistration)
    {
        try
        {
            await _hubContext.Clients.Client(clientRegistration.ConnectionId)
                .OnEventLogUpdated(await GetSummary(true, clientRegistration.AllTenants ? null : clientRegistration.TenantIds));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Publishing event-log summary to client failed");
        }
    }
}
