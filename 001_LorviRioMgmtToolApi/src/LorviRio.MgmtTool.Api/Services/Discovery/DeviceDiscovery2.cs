/*
 * Finds devices on the local networks by sending a fixed UTF-8 request over UDP broadcast,
 * multicast and directly to single addresses, and turns each matching reply into a Device through
 * the factory. Replies are kept in a concurrent dictionary keyed by device key, with the time each
 * device was last heard and the method that found it. Trigger runs Discover in the background: it
 * opens listeners per adapter, sends the requests, waits up to the timeout, then probes known
 * devices that have been silent since the trigger. Init must run first, because it sets the
 * request bytes and the interface list. Device-change events and OnStop keep the dictionary in
 * step with the rest of the program.
 */
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Net;
using System.Text;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Api.Extensions;
using LorviRio.MgmtTool.Api.Helpers;

namespace LorviRio.MgmtTool.Api.Services.Discovery
{
    public partial class DeviceDiscovery2 : MtBaseService, IDeviceDiscovery
    {
        /// <summary>
        /// Read through CurrentValue on every use, so a changed timeout or poll cycle takes effect
        /// on the next read rather than at construction.
        /// </summary>
        private readonly IOptionsMonitor<DeviceManagementConfig> _config;
        private readonly CommunicationOptions _communicationOptions;
        private readonly IDeviceFactory _deviceFactory;
        private readonly ILifetimeService _lifetimeService;
        private readonly IDeviceService _deviceService;

        /// <summary>
        /// HandleResponse drops replies whose remote endpoint string, in address:port form, is in
        /// this bag, so any entry must use that same form to match.
        /// </summary>
        private readonly ConcurrentBag<string> _myIpAddresses = [];
        /// <summary>
        /// Device key to wrapper, carrying the last sign of life and discovery method; written by
        /// listener tasks, the change handler, Init and OnStop, and read by Discover and
        /// GetDevices.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceWrapper> _devices = [];
        /// <summary>
        /// Static, so one lock is shared by every instance; it guards _discoveryActiveSince and
        /// _skipCycles in Discover.
        /// </summary>
        private static readonly object _lockObj = new();
        /// <summary>
        /// Sent as the request payload; a reply is accepted only if it contains this text and is
        /// not exactly this text.
        /// </summary>
        private const string DISCOVERY_STRING = "2_req_vz_list";

        /// <summary>
        /// With a run still active, up to three triggers are skipped; the fourth (_skipCycles == 3)
        /// runs anyway and logs a warning.
        /// </summary>
        private const int MAX_SKIP_CYCLES = 3;

        /// <summary>
        /// Time this discovery is active
        /// </summary>
        private DateTime _discoveryActiveSince = DateTime.MinValue;

        /// <summary>
        /// Number of skipped cycles whilst _discoveryActiveSince was set
        /// </summary>
        private int _skipCycles = 0;

        /// <summary>
        /// The time discovery was triggered last time, allows us to detect already running discovery
        /// </summary>
        private DateTime _lastTriggered;

        /// <summary>
        /// Holds all adapters with their respective IPv4 address
        /// </summary>
        private List<UDPInterfaceItem> _networkInterfaces;

        /// <summary>
        /// Timeout in milliseconds - easier calculation either via configuration in seconds and ensure not above 1/3 of poll-cycle
        /// </summary>
        private int DiscoveryTimeout => Math.Min(_config.CurrentValue.DiscoveryTimeout, PollCycleMillisecondsThird);
        /// <summary>
        /// Null until Init encodes DISCOVERY_STRING; SendBroadcast, SendMulticast and DiscoverAsync
        /// all send these bytes.
        /// </summary>
        private byte[] DiscoveryBytes { get; set; }

        /// <summary>
        /// Get a third of the poll-cycle in milliseconds
        /// </summary>
        private int PollCycleMillisecondsThird => (_config.CurrentValue.PollCycleSeconds / 3) * 1000;

        /// <summary>
        /// Registers OnStop with the lifetime service and subscribes to device changes under this
        /// class name before any discovery can run.
        /// </summary>
        public DeviceDiscovery2(ILogger<DeviceDiscovery2> logger, IDeviceFactory deviceFactory, ILifetimeService lifetime, IOptionsMonitor<DeviceManagementConfig> deviceMgntOptions, IOptions<CommunicationOptions> communicationOptions, IDeviceService deviceService) : base(logger)
        {
            _config = deviceMgntOptions;
            _deviceFactory = deviceFactory;
            _lifetimeService = lifetime;
            _lifetimeService.Register(OnStop);
            _communicationOptions = communicationOptions.Value;
            _deviceService = deviceService;

            deviceService.SubscribeDeviceChanges(nameof(DeviceDiscovery2), Handle_DeviceChanged);

            // Starts in the idle state, so the first Discover call is never skipped.
            ResetLastExecutionInfo();
        }

        /// <summary>
        /// Passing false stores default, which equals DateTime.MinValue, so Discover's "&gt;
        /// MinValue" test reads it as idle; the skip counter is cleared in both cases.
        /// </summary>
        private void ResetLastExecutionInfo(bool started = false)
        {
            _discoveryActiveSince = started ? DateTime.UtcNow : default;
            _skipCycles = 0;
        }

        /// <summary>
        /// Handles a batch in three passes: removals first, then additions, then updates. One try
        /// surrounds all three passes, so an exception stops the rest of the batch and is only
        /// logged.
        /// </summary>
        private void Handle_DeviceChanged(IEnumerable<DeviceChangedModel> obj)
        {
            try
            {
                // Remove from known devices
                foreach (var deviceToRemove in obj.Where(x => x.MutationCode == DeviceMutationCode.Remove))
                {
                    // Falls back to OldDevice when Device is missing; if both are null the
                    // dereference throws and the remaining changes are skipped.
                    var device = deviceToRemove.Device ?? deviceToRemove.OldDevice;
                    _logger.LogTrace("Try to remove device {deviceKey} with IP {deviceIP} from known devices", device.Key, device.Address);

                    _ = _devices.TryRemove(device.Key, out _);
                }

                // adapt known devices
                foreach (var deviceToAdd in obj.Where(x => x.MutationCode == DeviceMutationCode.Add))
                {
                    // An entry already present is kept as it is, so its last sign of life and
                    // method are not reset by an Add event.
                    if (!_devices.ContainsKey(deviceToAdd.Device.Key))
                    {
                        _devices.TryAdd(deviceToAdd.Device.Key, new DeviceWrapper(deviceToAdd.Device));
                    }
                }

                foreach (var deviceToUpdate in obj.Where(x => x.MutationCode == DeviceMutationCode.Update))
                {
                    // Only the address is copied onto the stored device; keys not yet known are
                    // ignored here rather than added.
                    if (_devices.TryGetValue(deviceToUpdate.Device.Key, out var knownDevice) && deviceToUpdate.Device.Address != knownDevice.Device.Address)
                    {
                        knownDevice.Device.Address = deviceToUpdate.Device.Address;
                    }
                }
            }
            catch (Exception ex)
            {
                // obj?.Count() enumerates the batch again, and reports null when obj itself is
                // null.
                _logger.LogError(ex, "{method} Error with <{count}> changes", nameof(Handle_DeviceChanged), obj?.Count());
            }
        }

        /// <summary>
        /// Only the device dictionary is emptied; the blacklist and interface list stay as they
        /// are.
        /// </summary>
        public void OnStop()
        {
            _logger.LogInformation("On Stop received, having <{count}> devices internally", _devices.Count);
            _devices.Clear();
        }
        /// <summary>
        /// Must run before any discovery: it fills _networkInterfaces and DiscoveryBytes, which
        /// every send path uses.
        /// </summary>
        public void Init(List<Device> knownDevices)
        {
            //find proper network-interfaces
            _networkInterfaces = NetworkHelper.GetInterfaces(_communicationOptions.InterfaceIPAddress);
            DiscoveryBytes = Encoding.UTF8.GetBytes(DISCOVERY_STRING);

            // TryAdd leaves keys that are already present untouched, so calling Init again does
            // not overwrite devices already heard from.
            foreach (var device in knownDevices)
            {
                //useful at least the first time (unless it is already active)
                _ = _devices.TryAdd(device.Key, new DeviceWrapper((Device)device.Clone()));
            }
        }

        /// <summary>
        /// Create UdpClients and start listener for each (BC, MC)
        /// </summary>
        private List<UdpClientWrapper> InitSocketsAndListen(CancellationToken cancellation, DeviceDiscoveryOptions options)
        {
            // A bag is used while collecting; its contents are copied into a List on return, so
            // the order of clients is not guaranteed.
            var result = new ConcurrentBag<UdpClientWrapper>();

            // Each adapter can get two sockets: one bound to the multicast port and joined to the
            // group, and one bound to the discovery port for broadcast.
            foreach (var adapter in _networkInterfaces)
            {
                //multi-cast
                if (options.Multicast)
                {
                    UdpClient mcClient = null;
                    try
                    {
                        mcClient = new UdpClient();
                        // ReuseAddress must be set before Bind to take effect; it lets these
                        // sockets share a port with other sockets bound to it.
                        mcClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        mcClient.Client.Bind(new IPEndPoint(adapter.Address, _communicationOptions.MulticastPort));
                        mcClient.Client.Ttl = 255;

                        // Joining with the adapter's address makes the group membership use that
                        // specific interface.
                        mcClient.JoinMulticastGroup(IPAddress.Parse(_communicationOptions.MulticastIPAddress), adapter.Address);
                        mcClient.Client.MulticastLoopback = false;

                        var mc = new UdpClientWrapper(mcClient, adapter.Address, DiscoveryMethod.Multicast);
                        result.Add(mc);

                        // The listener starts at once with the run's token and cleans up its own
                        // wrapper in its finally block, so the wrapper may also be cleaned up a
                        // second time by Discover.
                        mc.ListenerTask = ListenAsync(cancellation, mc, DiscoveryMethod.Multicast, DateTime.UtcNow);
                    }
                    catch (Exception ex)
                    {
                        // A failed setup closes the socket, and that adapter simply has no
                        // multicast listener; the broadcast socket is still attempted.
                        _logger.LogError(ex, "Failed to create MC listener for {nwAdr}: {message}", adapter.Address, ex.Message);
                        TryDispose(mcClient);
                    }
                }

                if (options.Broadcast)
                {
                    UdpClient udpClient = null;
                    try// ensure that we can cleanup UdpClient
                    {
                        udpClient = new UdpClient();
                        udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        // SendBroadcast later sends from this same socket, so replies sent back to
                        // its port arrive at the listener started below.
                        udpClient.Client.Bind(new IPEndPoint(adapter.Address, _communicationOptions.DeviceDiscoveryPort));
                        udpClient.MulticastLoopback = false;
                        // Needed to send to the broadcast address; without it the send fails.
                        udpClient.EnableBroadcast = true;

                        var node = new UdpClientWrapper(udpClient, adapter.Address, DiscoveryMethod.Broadcast);
                        result.Add(node);

                        node.ListenerTask = ListenAsync(cancellation, node, DiscoveryMethod.Broadcast, DateTime.UtcNow);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to create BC listener for {nwAdr}: {message}", adapter.Address, ex.Message);
                        TryDispose(udpClient);
                    }
                }
            }

            _logger.LogDebug("Init has created <{count}> Udp-Clients for BC/MC", result.Count);

            return [.. result];
        }

        /// <summary>
        /// Tolerates null for sockets that were never created; a failing Close is logged and not
        /// rethrown, so it cannot escape the caller's catch.
        /// </summary>
        private void TryDispose(UdpClient mcClient)
        {
            if (mcClient != null)
            {
                try
                {
                    mcClient.Close();
                }
                catch (Exception ex01)
                {
                    _logger.LogError(ex01, "Cannot close socket");
                }
            }
        }

        /// <summary>
        /// Returns at once; _lastTriggered is what Discover later uses to pick devices that have
        /// been silent since this trigger, and a later Trigger overwrites it.
        /// </summary>
        public void Trigger(DateTime triggerTime, DeviceDiscoveryOptions options)
        {
            _logger.LogTrace("Triggered discovery at <{Now}>, last was at <{lastTriggered}>", triggerTime, _lastTriggered);
            _lastTriggered = triggerTime;

            // fire-and-forget
            Task.Run(async () => await Discover(options));
        }

        /// <summary>
        /// Guards against overlapping runs under the static lock, e.g. run A active, triggers 1–3
        /// skip (counter 1..3), trigger 4 passes and restamps the start time.
        /// </summary>
        private async Task Discover(DeviceDiscoveryOptions options)
        {
            lock (_lockObj)
            {
                if (_discoveryActiveSince > DateTime.MinValue && _skipCycles < MAX_SKIP_CYCLES)
                {
                    _skipCycles++;
                    _logger.LogInformation("Skip discovery as it is still active since <{discoveryStarter}>, skipped {skipCounter} time/times", _discoveryActiveSince.ToLocalTime(), _skipCycles);
                    return;
                }
                else if (_skipCycles > 0)
                {
                    _logger.LogWarning("Rerun device-discovery although previous run from <{discoveryStarter}> not yet completed!", _discoveryActiveSince.ToLocalTime());
                }

                ResetLastExecutionInfo(true);
            }

            List<UdpClientWrapper> udpClientWrappers = null;
            try
            {
                // Re-read every run so adapter changes are picked up; DiscoverManually also reads
                // this field.
                _networkInterfaces = NetworkHelper.GetInterfaces(_communicationOptions.InterfaceIPAddress);

                List<Task> tasks = [];
                // For example, PollCycleSeconds 30 gives a third of 10000 ms, and a configured
                // 5000 gives 5000 ms; PollCycleSeconds 10 gives (10/3)*1000 = 3000 ms because of
                // integer division.
                using (var cts = new CancellationTokenSource(DiscoveryTimeout))
                {
                    // Listeners start before any request is sent, so early replies are not lost.
                    udpClientWrappers = InitSocketsAndListen(cts.Token, options);

                    if (options.Broadcast)
                    {
                        // Broadcast reuses the listening sockets, so replies come back to them.
                        tasks.Add(SendBroadcast(udpClientWrappers.Where(x => x.Method == DiscoveryMethod.Broadcast).Select(x => x.Client)));
                    }

                    if (options.Multicast)
                    {
                        // Multicast sends from fresh sockets; only the wrappers' interface
                        // addresses are used.
                        tasks.Add(SendMulticast(udpClientWrappers.Where(x => x.Method == DiscoveryMethod.Multicast)));
                    }

                    // anything was done?
                    if (tasks.Any())
                    {
                        // Adding a delay of the full timeout keeps WhenAll from finishing early,
                        // so listeners get the whole window to collect replies even when the sends
                        // complete fast.
                        tasks.Add(Task.Delay(DiscoveryTimeout));

                        // Task.Delay(-1, token) finishes only when the token fires; WhenAny
                        // returns without throwing, so the wait ends at the first of the timeout
                        // or the completion of all tasks.
                        await Task.WhenAny(Task.WhenAll(tasks), Task.Delay(-1, cts.Token));

                        // at this point we have been successful and are done mostly.
                        cts.Cancel();
                    }
                }

                // Lazily evaluated and yields addresses, not keys; each of Any, Count, Join and
                // the probe loop enumerates it again against the current dictionary.
                var deviceKeys = _devices.Where(x => x.Value.LastSignOfLife < _lastTriggered && !_deviceService.HasRecentlyRegistered(x.Key) && !x.Value.Device.IsMgmtHubDevice)
                    .Select(x => x.Value.Device.Address);

                if (deviceKeys.Any())
                {
                    if (options.Direct)
                    {
                        _logger.LogDebug("Continue to find <{count}> devices manually: {devices}", deviceKeys.Count(), string.Join(',', deviceKeys));

                        // Results are discarded here; found devices take effect through
                        // HandleResponse updating _devices.
                        await DiscoverDevicesManually(deviceKeys, DiscoveryTimeout);
                    }
                    else
                    {
                        _logger.LogDebug("No direct DC");
                    }
                }
            }
            catch (Exception ex01)
            {
                _logger.LogError(ex01, "Discovery from <{start}> ended with error", _lastTriggered);
            }
            finally
            {
                // Each wrapper is cleaned up separately, so one failure does not stop the others;
                // listeners may already have cleaned up their own wrapper.
                if (udpClientWrappers != null)
                {
                    foreach (var wrapper in udpClientWrappers)
                    {
                        try
                        {
                            wrapper.Cleanup();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Cannot cleanup <{Address}> ({Method})", wrapper.AddressOfNetworkInterface, wrapper.Method);
                        }
                    }

                    udpClientWrappers.Clear();
                }

                _logger.LogTrace("Reset {stopwatchName} since <{time}>", nameof(_discoveryActiveSince), _discoveryActiveSince);

                // Clearing under the lock marks the run idle, so the next trigger is not skipped.
                lock (_lockObj)
                {
                    ResetLastExecutionInfo();
                }
            }
        }

        /// <summary>
        /// Starts one probe per address, all sharing one token; if there are no addresses, it
        /// returns without waiting.
        /// </summary>
        private async Task DiscoverDevicesManually(IEnumerable<string> desiredDeviceIps, int waitTime)
        {
            var tasks = new ConcurrentBag<Task<Device>>();
            using (var cts = new CancellationTokenSource(waitTime))
            {
                foreach (var deviceIp in desiredDeviceIps)
                {
                    tasks.Add(DiscoverManually(cts.Token, deviceIp));
                }

                if (!tasks.Any())
                {
                    return;
                }

                // CancelAfter restarts the countdown from this point, so probes may run for up to
                // waitTime beyond the time spent starting them.
                cts.CancelAfter(waitTime);

                _logger.LogTrace("{method}({waitTime})", nameof(Task.WhenAll), waitTime);
                // An invalid address makes IPAddress.Parse throw inside a probe, and WhenAll then
                // rethrows it to Discover's catch.
                await Task.WhenAll(tasks);
                _logger.LogTrace("{method}({waitTime}) awaited", nameof(Task.WhenAll), waitTime);
            }
        }

        /// <summary>
        /// Uses its own timeout, but relies on _networkInterfaces and DiscoveryBytes already being
        /// set by Init or Discover.
        /// </summary>
        public async Task<Device> DiscoverManually(string ip2discover)
        {
            using (var cts = new CancellationTokenSource(DiscoveryTimeout))
            {
                var result = await DiscoverManually(cts.Token, ip2discover);
                return result;
            }
        }

        /// <summary>
        /// Sends one probe per interface that is not blacklisted for this address and returns the
        /// first non-null device. Returns null when there are no interfaces, all are blacklisted or
        /// none answer.
        /// </summary>
        private async Task<Device> DiscoverManually(CancellationToken cancellationToken, string ip2discover)
        {
            List<Task<Device>> tasks = [];

            foreach (var networkInterface in _networkInterfaces)
            {
                // Parsed only inside the loop, so with no interfaces an invalid address returns
                // null instead of throwing.
                var deviceAddress = IPAddress.Parse(ip2discover);
                if (IsBlacklisted(networkInterface.Address, deviceAddress))
                {
                    continue;
                }

                _logger.LogTrace("Try to manually discover <{deviceIp}> on interface <{nw}>", ip2discover, networkInterface);
                var task = DiscoverAsync(deviceAddress, networkInterface, cancellationToken);
                tasks.Add(task);
            }

            if (!tasks.Any())
            {
                return null;
            }

            Device device = null;
            do
            {
                Task<Device> anyTask = null;
                try
                {
                    // Takes whichever probe finishes first; a null result means that interface got
                    // no usable reply, so the loop moves on to the next.
                    anyTask = await Task.WhenAny(tasks);
                    device = await anyTask;

                    if (device != null)
                    {
                        // Probes still pending are not awaited; they end through the shared token.
                        break;
                    }
                }
                catch (OperationCanceledException opCancel)
                {
                    _logger.LogTrace(opCancel, "Task {taskName} for IP <{ip}> failed within time.", nameof(DiscoverManually), ip2discover);
                    // The token is shared, so once one probe is cancelled the rest are too, and
                    // waiting further would gain nothing.
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogTrace(ex, "Task {taskName} for IP <{ip}> failed for a network interface.", nameof(DiscoverManually), ip2discover);
                }
                finally
                {
                    // anyTask stays null only if WhenAny itself threw; clearing the list then ends
                    // the loop.
                    if (anyTask != null)
                    {
                        //avoid endless-loop
                        tasks.Remove(anyTask);
                    }
                    else
                    {
                        _logger.LogError("Must not happen. Potential endless-loop -> break of {count} remaining tasks!", tasks.Count);
                        tasks.Clear();
                    }
                }
            } while (tasks.Any());

            if (device == null)
            {
                _logger.LogTrace("Task {taskName} for IP <{ip}> failed.", nameof(DiscoverManually), ip2discover);
            }

            return device;
        }

        private async Task<Device> DiscoverAsync(IPAddress ip2discover, UDPInterfaceItem nwInterface, CancellationToken cancellationToken)
        {
            try
            {
                // Port 0 lets the system choose a port on the interface's address, so the request
                // leaves through that adapter.
                using var udpClient = new UdpClient(new IPEndPoint(nwInterface.Address, 0));

                // The receive is started before the send so a fast reply is not missed; only one
                // datagram is read per probe.
                var receiveTask = udpClient.ReceiveAsync().WithCancellation(cancellationToken);

                await udpClient.SendAsync(DiscoveryBytes, DiscoveryBytes.Length, new IPEndPoint(ip2discover, _communicationOptions.DeviceDiscoveryPort));

                var rs = await receiveTask;

                // Returns null if the datagram is filtered out, such as an echo of the request,
                // and the caller then waits on the other interfaces.
                return HandleResponse(rs, DiscoveryMethod.Manually);
            }
            catch (Exception ex)
            {
                // Finds the socket error whether it is thrown directly or wrapped as the first
                // matching inner exception of an AggregateException.
                SocketException socketEx = ex as SocketException ?? (ex as AggregateException)?.InnerExceptions.FirstOrDefault(x => x is SocketException) as SocketException;

                if (socketEx != null && (socketEx.ErrorCode == (int)SocketError.NetworkUnreachable
                    || socketEx.ErrorCode == (int)SocketError.AddressNotAvailable))
                {
                    // An unreachable network or unavailable address marks this interface/device
                    // pair, so later probes skip it.
                    Add2Blacklist(nwInterface.Address, ip2discover);
                }
                else if (socketEx != null && _config.CurrentValue.IgnoreSocketErrorCodeListInDC.Contains(socketEx.ErrorCode))
                {
                    _logger.LogDebug("SocketException({Code}) occurred to discover <{ip}> on interface <{nw}>: {message}", socketEx.ErrorCode, ip2discover, nwInterface.Address, socketEx.Message);
                }
                else if (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "Manual: Error occurred to discover <{ip}> on interface <{nw}", ip2discover, nwInterface.Address);
                }

                // Always rethrows, so DiscoverManually sees every failure, including cancellation.
                throw;
            }
        }

        /// <summary>
        /// Entries are matched by the addresses' hash codes, not the addresses themselves; nothing
        /// in this class removes them again.
        /// </summary>
        private void Add2Blacklist(IPAddress networkAddress, IPAddress deviceAddress)
        {
            var networkHash = networkAddress.GetHashCode();
            var deviceHash = deviceAddress.GetHashCode();

            if (!_blacklist.ContainsKey(networkHash))
            {
                _blacklist.TryAdd(networkHash, []);
            }

            if (!_blacklist[networkHash].Contains(deviceHash))
            {
                // The inner HashSet is changed under a lock on the dictionary; reads in
                // IsBlacklisted take no lock.
                lock (_blacklist)
                {
                    _blacklist[networkHash].Add(deviceHash);
                }

                _logger.LogInformation("Add <{networkAddress}/{deviceAddress}> to blacklist", networkAddress, deviceAddress);
            }
        }

        private bool IsBlacklisted(IPAddress networkAddress, IPAddress deviceAddress)
        {
            var networkHash = networkAddress.GetHashCode();
            var deviceHash = deviceAddress.GetHashCode();

            return _blacklist.ContainsKey(networkHash) && _blacklist[networkHash].Contains(deviceHash);
        }

        // holds blacklisted devices per nw-interface
        private readonly ConcurrentDictionary<int, HashSet<int>> _blacklist = [];

        /// <summary>
        /// Returns the stored Device instances heard at or after lastDiscoveryTime, leaving out
        /// management-hub devices.
        /// </summary>
        public List<Device> GetDevices(DateTime lastDiscoveryTime)
        {
            var knownDevices = _devices.Values;
            var result = knownDevices.Where(x => x.Device.IsMgmtHubDevice == false && x.LastSignOfLife >= lastDiscoveryTime).Select(x => x.Device).ToList();

            _logger.LogTrace("Return devices <" + string.Join(',', result.Select(x => x.Key)) + ">");

            return result;
        }

        /// <summary>
        /// Sends a multicast with it's own udp to a selection of clients (one per network interface)
        /// </summary>
        /// <param name="clients"></param>
        /// <returns></returns>
        private async Task SendMulticast(IEnumerable<UdpClientWrapper> clients)
        {
            // Counts only successful sends; each failure is logged and the loop goes on with the
            // next interface.
            int sentRequests = 0;
            _logger.LogTrace("Send MC on <{clients}> clients", clients.Count());

            foreach (var wrapper in clients)
            {
                try
                {
                    using UdpClient client = new()
                    {
                        MulticastLoopback = false,
                        Ttl = 255
                    };
                    // Binding to the interface address with port 0 sends the request out through
                    // that adapter; the socket is disposed after each send.
                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    client.Client.Bind(new IPEndPoint(wrapper.AddressOfNetworkInterface, 0));

                    var endpoint = new IPEndPoint(IPAddress.Parse(_communicationOptions.MulticastIPAddress), _communicationOptions.MulticastPort);
                    await client.SendAsync(DiscoveryBytes, DiscoveryBytes.Length, endpoint);

                    sentRequests++;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "MC ({wrapper}): Failed to send request", wrapper?.AddressOfNetworkInterface);
                }
            }

            _logger.LogTrace("MC: Sent request to <{count}> clients", sentRequests);
        }

        /// <summary>
        /// Sends a broadcast via a selection of udp-clients (one per network-interface)
        /// </summary>
        /// <param name="clients"></param>
        /// <returns></returns>
        private async Task SendBroadcast(IEnumerable<UdpClient> clients)
        {
            // Sends from the listening sockets so devices reply to the bound discovery port; a
            // failed client is logged and skipped.
            int sentRequests = 0;
            _logger.LogTrace("Send BC to <{clients}> clients", clients.Count());

            foreach (var client in clients)
            {
                try
                {
                    await client.SendAsync(DiscoveryBytes, DiscoveryBytes.Length, _communicationOptions.BroadcastIPAddress, _communicationOptions.DeviceDiscoveryPort);
                    sentRequests++;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "BC ({wrapper}): Failed to send request", (IPEndPoint)client?.Client?.LocalEndPoint);
                }
            }

            _logger.LogTrace("BC: Sent request to <{count}> clients", sentRequests);
        }

        /// <summary>
        /// Listen until cancelled on a specific <paramref name="clientWrapper"/>
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="clientWrapper"><see cref="UdpClientWrapper.Client"/> - The udp-client/listener that is to be awaited until cancelled or when expection occurred</param>
        /// <param name="method"></param>
        /// <returns></returns>
        internal async Task ListenAsync(CancellationToken cancellationToken, UdpClientWrapper clientWrapper, DiscoveryMethod method, DateTime startTime)
        {
            // Reads datagrams until the token is cancelled or shutdown is signalled, and passes
            // each one to HandleResponse; the stopwatch measures how late cancellation arrived.
            var sw = Stopwatch.StartNew();
            try
            {
                do
                {
                    var rs = await clientWrapper.Client.ReceiveAsync().WithCancellation(cancellationToken);
                    HandleResponse(rs, method, startTime);

                    var now = DateTime.UtcNow;
                    var diff = now - startTime;
                    // Elapsed time is checked only after a datagram arrives, e.g. with a 5000 ms
                    // timeout, a reply at 5200 ms while the token is not yet cancelled ends the
                    // loop here.
                    if ((now - startTime >= TimeSpan.FromMilliseconds(DiscoveryTimeout)) && !cancellationToken.IsCancellationRequested)
                    {
                        _logger.LogTrace("Cancellation token not canceled yet, abort manually (Now: {now}, Started: {start}, Diff: {diff})", now, startTime, diff);
                        return;
                    }
                }
                while (!_lifetimeService.IsShutdownSignaled && !cancellationToken.IsCancellationRequested);
            }
            catch (OperationCanceledException)
            {
                sw.Stop();
                // With a 5000 ms timeout this logs only past 7500 ms; the reported lateness is
                // elapsed minus 5000.
                if (sw.ElapsedMilliseconds > DiscoveryTimeout * 1.5)
                {
                    _logger.LogError("{method} completed too late, took {actual}ms which is {diff}ms late!", nameof(ListenAsync), sw.ElapsedMilliseconds, sw.ElapsedMilliseconds - DiscoveryTimeout);
                }
            }
            catch (AggregateException aggrEx)
            {
                // Only the first inner exception is checked; a socket code on the configured
                // ignore list ends listening with a debug log.
                if (aggrEx.InnerExceptions?.FirstOrDefault() is SocketException socketEx)
                {
                    if (_config.CurrentValue.IgnoreSocketErrorCodeListInDC.Contains(socketEx.ErrorCode))
                    {
                        _logger.LogDebug("{method}({device}/{remoteIP}, {discoveryMethod}) with unexpected aggregate (socket-{errorCode}) exception: {message}", nameof(ListenAsync), clientWrapper?.AddressOfNetworkInterface, clientWrapper?.AddressOfRemoteEndpoint, method, socketEx.ErrorCode, aggrEx.Message);
                        return;
                    }
                }

                // An ObjectDisposedException first in the list is not logged, such as when the
                // socket was already closed by a cleanup elsewhere.
                if (!aggrEx.InnerExceptions.Any() || aggrEx.InnerExceptions.First() is not ObjectDisposedException)
                {
                    _logger.LogError(aggrEx, "{method} with unexpected aggregate exception", nameof(ListenAsync));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{method}({device}/{remoteIP}, {discoveryMethod})", nameof(ListenAsync), clientWrapper?.AddressOfNetworkInterface, clientWrapper?.AddressOfRemoteEndpoint, method);
            }
            finally
            {
                try
                {
                    _logger.LogTrace("Dispose UdpClientWrapper of <{method}> discovery from <{address}>.", method, clientWrapper.AddressOfNetworkInterface);
                    // Runs on every exit path, so each listener releases its own socket even after
                    // an error.
                    clientWrapper.Cleanup();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error disposing udp clients for local/endpoint <{localIp}/{endpointIp}>", clientWrapper.AddressOfNetworkInterface, clientWrapper.AddressOfRemoteEndpoint);
                }

                sw.Stop();
            }
        }

        private Device? HandleResponse(UdpReceiveResult rs, DiscoveryMethod method, DateTime? startTime = null)
        {
            // A default result carries no datagram, so there is nothing to parse.
            if (rs == default)
            {
                return null;
            }

            var strResponse = Encoding.UTF8.GetString(rs.Buffer).Trim();
            var strRemoteEndPoint = rs.RemoteEndPoint.ToString();

            //Somehow Windows doesn't block the loop-back-discovery-requests, so we do it manually.
            //(it is send to ourselves, believe it or not)
            if (_myIpAddresses.Contains(strRemoteEndPoint) || strResponse.Equals(DISCOVERY_STRING, StringComparison.InvariantCultureIgnoreCase) || !strResponse.Contains(DISCOVERY_STRING))
            {
                return null;
            }

            // The factory gets both the reply text and the sender's address:port string; a null
            // result leaves the dictionary unchanged.
            var callResult = _deviceFactory.Create(strResponse, strRemoteEndPoint);
            if (callResult != null)
            {
                var text = $"device <{callResult.Key}/{callResult.Address}>, Method: {method}, StartTime: {startTime}, Raw: {strResponse}";

                if (!_devices.TryGetValue(callResult.Key, out var deviceWrapper))
                {
                    // A new key is stored with the finding method and the current UTC time as its
                    // last sign of life.
                    _ = _devices.TryAdd(callResult.Key, new DeviceWrapper(callResult)
                    {
                        Method = method,
                        LastSignOfLife = DateTime.UtcNow
                    });

                    _logger.LogTrace("Added {device}", text);
                }
                else
                {
                    // Known devices are updated with the poll cycle in milliseconds, e.g. 30 s
                    // gives 30000.
                    deviceWrapper.Update(callResult, method, _config.CurrentValue.PollCycleSeconds * 1000);
                    _logger.LogTrace("Updated {device}", text);
                }
            }

            return callResult;
        }
    }
}
