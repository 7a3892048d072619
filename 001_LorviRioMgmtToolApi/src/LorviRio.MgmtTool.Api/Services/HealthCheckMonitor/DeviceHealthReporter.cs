/*
 * Tracks device offline and online transitions in three concurrent dictionaries keyed by serial
 * number and mails them in batches. Start runs the loop. Every five minutes Report drains the
 * pending offline and back-online entries, moves the offline ones into the reported set, and sends
 * one text to each enabled user who asked for health mails. A device that comes back before the
 * next report is never mentioned. A device is listed as online again only if its offline state was
 * reported first.
 */
using System.Collections.Concurrent;
using System.Text;
using Microsoft.AspNetCore.Identity;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.Email;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.HealthCheckMonitor
{
    /// <summary>
    /// Collects the devices that went offline (and those that came back afterwards) and mails them
    /// to the users who asked for device health notifications.
    /// </summary>
    public class DeviceHealthReporter : MtBaseService, IDeviceHealthReporter
    {
        /// <summary>
        /// Also acts as a settling window: a device offline for less than one interval may never be
        /// reported.
        /// </summary>
        private static readonly TimeSpan ReportInterval = TimeSpan.FromMinutes(5);

        private readonly IServiceScopeFactory _scopeFactory;
        /// <summary>
        /// Devices gone offline since the last report, with the time they first went offline.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _wentOffline = new();
        /// <summary>
        /// Devices already reported offline and not yet back; only these can produce an
        /// online-again entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _reportedOffline = new();
        /// <summary>
        /// Returns of reported devices waiting for the next report.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _backOnline = new();

        public DeviceHealthReporter(ILogger<DeviceHealthReporter> logger, IServiceScopeFactory scopeFactory) : base(logger)
        {
            _scopeFactory = scopeFactory;
        }

        public void TrackOfflineTransition(string serialNumber)
        {
            // Going offline again cancels a pending online-again entry, so the next report does
            // not show the device as back.
            _backOnline.TryRemove(serialNumber, out _);
            // TryAdd keeps the first time if the device goes offline twice before a report.
            _wentOffline.TryAdd(serialNumber, DateTime.UtcNow);
        }

        public void TrackOnlineTransition(string serialNumber)
        {
            // back before anybody was told: nothing to tell
            if (_wentOffline.TryRemove(serialNumber, out _))
                return;

            // A serial that is in neither set was never reported and is ignored.
            if (_reportedOffline.TryRemove(serialNumber, out _))
                _backOnline.TryAdd(serialNumber, DateTime.UtcNow);
        }

        public async Task Start(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // On shutdown Delay throws OperationCanceledException outside the try, which ends
                // Start; HealthCheckService catches it.
                await Task.Delay(ReportInterval, cancellationToken);
                try
                {
                    await Report();
                }
                catch (Exception ex)
                {
                    // Other errors are only logged, and the loop waits another interval.
                    _logger.LogError(ex, "Cannot report device health");
                }
            }
        }

        /// <summary>
        /// Removes key by key with TryRemove, so an entry added during a report is either taken now
        /// or left for the next round, never taken twice.
        /// </summary>
        private static List<KeyValuePair<string, DateTime>> Take(ConcurrentDictionary<string, DateTime> items)
        {
            var taken = new List<KeyValuePair<string, DateTime>>();
            foreach (var key in items.Keys)
            {
                if (items.TryRemove(key, out var time))
                    taken.Add(new(key, time));
            }
            return taken;
        }

        private async Task Report()
        {
            var offline = Take(_wentOffline);
            var online = Take(_backOnline);
            if (!offline.Any() && !online.Any())
                return;

            // Moved to the reported set before the user and mail checks, so a device can later get
            // an online-again entry even if this report is not sent.
            offline.ForEach(x => _reportedOffline[x.Key] = x.Value);

            using var scope = _scopeFactory.CreateScope();
            var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>().Users
                .Where(u => u.DeviceHealthNotification && !u.Disabled && u.Email != null).ToList();
            var emailClient = scope.ServiceProvider.GetService<EmailClientResolver>()?.Invoke();
            // With no recipient or no mail client the taken entries are dropped, not kept for
            // later.
            if (!users.Any() || emailClient == null)
                return;

            var deviceService = scope.ServiceProvider.GetRequiredService<IDeviceService>();
            var message = new StringBuilder();
            AppendDevices(message, "Devices offline:", offline, deviceService);
            AppendDevices(message, "Devices online again:", online, deviceService);

            _logger.LogInformation("Report health of <{offline}/{online}> (offline/online again) devices to <{users}> users", offline.Count, online.Count, users.Count);
            foreach (var user in users)
            {
                // Every user gets the same text; a failed send is logged and the remaining users
                // are still tried.
                if (!await emailClient.SendEmailAsync(user.Email, "vSolution Link Pro - Device health", message.ToString()))
                    _logger.LogWarning("Failed to send device health notification to {email}", user.Email);
            }
        }

        private static void AppendDevices(StringBuilder message, string title, List<KeyValuePair<string, DateTime>> items, IDeviceService deviceService)
        {
            if (!items.Any())
                return;

            message.AppendLine(title);
            foreach (var item in items)
            {
                // An unknown serial gives a null device, and its line shows an empty description
                // and address.
                var device = deviceService.GetUnfiltered(item.Key, DeviceReadOptions.ReadOnly);
                message.AppendLine($"- {device?.Description} (S/N {item.Key}, {device?.Address}) since {item.Value:u}");
            }
            message.AppendLine();
        }
    }
}
