/*
 * Runs a background loop that starts one discovery pass per configured poll cycle without waiting
 * for the previous one to finish. Each pass either only refreshes device states (when discovery is
 * disabled or the options are None) or triggers network discovery and waits a third of the cycle
 * for results. It then drops devices reachable through the management hub or edited since they
 * were last seen, polls the remaining devices' states, applies per-device updates in parallel, and
 * stores states and reports the collected changes. A lock-guarded timestamp stops passes from
 * overlapping, and Init must load the stored devices into the discovery component before the loop
 * begins.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services
{
    public class DeviceDiscoveryHost : IHostedService
    {
        private readonly ILogger _logger;
        private readonly IDeviceService _deviceService;
        private readonly IOptionsMonitor<DeviceManagementConfig> _options;
        private readonly IDeviceStateService _deviceStateService;
        private readonly IDeviceDiscovery _deviceDiscovery;
        private readonly IDeviceFactory _deviceFactory;

        /// <summary>
        /// Start time of the current pass, used both to trigger discovery and to fetch the results
        /// that belong to that trigger.
        /// </summary>
        private DateTime _lastTriggeredDiscovery;
        /// <summary>
        /// Date and time of the timestamp when the discovery was activated.
        /// A locking-mechanism for the scheduled discovery.
        /// </summary>
        private DateTime DiscoveryActiveSince;
        /// <summary>
        /// Guards DiscoveryActiveSince, which overlapping DoWork calls read and write.
        /// </summary>
        private readonly object lockObj = new object();

        public DeviceDiscoveryHost(
            ILogger<DeviceDiscoveryHost> logger,
            IDeviceService deviceService,
            IOptionsMonitor<DeviceManagementConfig> options,
            IDeviceStateService deviceStateService,
            IDeviceDiscovery deviceDiscovery,
            IDeviceFactory deviceFactory)
        {
            _logger = logger;
            _deviceService = deviceService;
            _options = options;
            _deviceStateService = deviceStateService;
            _deviceDiscovery = deviceDiscovery;
            _deviceFactory = deviceFactory;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Runs synchronously before the loop, so discovery knows the stored devices before its
            // first trigger.
            Init();
            _logger.LogInformation($"HostedService ({nameof(DeviceDiscoveryHost)}) is starting with poll-cylce {_options.CurrentValue.PollCycleSeconds}sec");
            _ = Task.Run(async () =>
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // DoWork is not awaited, so the delay starts at once; a pass longer than the
                    // cycle overlaps the next tick, which DoWork then skips through its lock.
                    _ = DoWork(cancellationToken);
                    // PollCycleSeconds is re-read each iteration, so a configuration change takes
                    // effect on the next cycle; cancelling the token ends the wait and the loop.
                    await Task.Delay(_options.CurrentValue.PollCycleSeconds * 1000, cancellationToken);
                }
            });
            return Task.CompletedTask;
        }

        private void Init()
        {
            var devices = _deviceService.GetAll(DeviceReadOptions.AllProperties);
            _deviceDiscovery.Init(devices.ToList());
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("HostedService (DeviceDiscoveryHost) is stopping");

            return Task.CompletedTask;
        }

        private async Task DoWork(object state)
        {
            // One snapshot per pass keeps every step on the same settings even if the
            // configuration changes mid-run.
            var managementConfigSnapshot = _options.CurrentValue;
            var dcOptions = managementConfigSnapshot.DeviceDiscoveryOptions;
            var onlineHubDevices = new HashSet<string>();
            // This state-only path does not take the lock, so it can run while a full pass is
            // still active.
            if (!managementConfigSnapshot.DeviceDiscoveryEnabled || dcOptions.None)
            {
                _logger.LogTrace("Discovery only updating states with options {@options}", dcOptions);
                _deviceService.UpdateStates();
                return;
            }
            lock (lockObj)
            {
                // default(DateTime) marks idle; any later value means a pass started at that time
                // and has not reached its finally block.
                if (DiscoveryActiveSince > default(DateTime))
                {
                    _logger.LogWarning($"Discovery is currently active since {DiscoveryActiveSince} (Time spent: {DateTime.UtcNow - DiscoveryActiveSince})-> Skip scheduled discovery");
                    return;
                }
                DiscoveryActiveSince = DateTime.UtcNow;
            }

            try
            {
                _lastTriggeredDiscovery = DiscoveryActiveSince;
                _deviceDiscovery.Trigger(_lastTriggeredDiscovery, dcOptions);
                // The token source is created before the debounce delay, so its timer includes
                // that wait: with 30 s, 27 s minus 10 s leaves about 17 s for state polling.
                var timeout = managementConfigSnapshot.PollCycleSeconds * 900; // wait about ~90% of the poll-cycle-duration (example: 30s => ~27s)
                using var cts = new CancellationTokenSource(timeout);

                // Integer division happens first: 30 s gives 10000 ms, 10 s gives 3000 ms, and 2 s
                // gives 0.
                var durationToDebounceDiscoveredDevices = managementConfigSnapshot.PollCycleSeconds / 3 * 1000;
                await Task.Delay(durationToDebounceDiscoveredDevices);

                var sw = System.Diagnostics.Stopwatch.StartNew();

                // Read after the debounce; used for the log counts and for the UpdatedAt
                // comparison below.
                var currentDevices = _deviceService.GetAll(DeviceReadOptions.AllProperties);
                _logger.LogDebug($"Start discovery of devices in network ... currently having <{currentDevices.Count(x => x.CurrentStates.ConnectionState == ConnectionState.Connected)}/{currentDevices.Count()}> (Connected/Total) devices.");
                

                var devices = _deviceDiscovery.GetDevices(_lastTriggeredDiscovery);

                if (managementConfigSnapshot.UseManagementHub)
                {
                    if (dcOptions.Broadcast || dcOptions.Multicast)
                    {
                        // Only computed when the hub is used and broadcast or multicast is on;
                        // otherwise the set stays empty and the filter below keeps every device.
                        onlineHubDevices = _deviceService.GetAll(DeviceReadOptions.AllProperties).Where(d => _deviceService.IsConnectedToHub(d.DeviceId)).Select(x => x.DeviceId).ToHashSet();
                    }
                }
                devices = devices.Where(x => !onlineHubDevices.Contains(x.DeviceId)).ToList();

                // Drops a discovered device whose stored record was updated at or after its last
                // sign of life, so older discovery data does not overwrite an edit; unknown
                // devices give null, the comparison is false, and they are kept.
                var numRemoved = devices.RemoveAll(d => currentDevices.FirstOrDefault(cd => cd.DeviceId == d.DeviceId)?.UpdatedAt >= d.LastSignOfLivePreview);

                if(numRemoved > 0)
                {
                    _logger.LogInformation($"Skipping {numRemoved} devices, detected during discovery. Devices have been edited during recent device-discovery run.");
                }

                // State polling is bounded by the token above and finishes before any device
                // update starts.
                await _deviceStateService.PollDeviceStates(devices, cts.Token);

                _logger.LogTrace("Update devices <" + string.Join(',', devices.Select(x => x.Key)) + ">");

                // Shared by all update calls of this pass and then consumed by UpdateStates and
                // ReportNextSubjects.
                var changedList = new Dictionary<string, DeviceChangedModel>();

                var tasks = new List<Task>();
                foreach (var dev in devices)
                {
                    // One update per device, keyed by serial number; all updates are started
                    // before any is awaited.
                    tasks.Add(_deviceService.UpdateFlatDeviceAsync(dev.SerialNumber, _deviceFactory.CreateUpdateAction(dev), changedList));
                }

                await Task.WhenAll(tasks);

                _deviceService.UpdateStates(devices, changedList);
                _deviceService.ReportNextSubjects(changedList);

                sw.Stop();
                _logger.LogDebug($"Discovery and updating of <{currentDevices.Count(x => x.CurrentStates.ConnectionState == ConnectionState.Connected)}/{currentDevices.Count()}> (Connected/Total) finished after {sw.ElapsedMilliseconds}ms");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error in background-thread");
            }
            finally
            {
                lock (lockObj)
                {
                    // Reset even after an error, so the next scheduled pass is not skipped
                    // forever.
                    DiscoveryActiveSince = default;
                }
            }
        }
    }
}
