/*
 * Wakes devices over the network with Wake-on-LAN magic packets and reports one result per device
 * it tried to wake. Start walks the action's devices and launches WakeUp in parallel for each
 * device that is not connected online. WakeUp sends a packet to every known MAC of the device,
 * optionally waits for it to come online, and always asks the state service to re-evaluate the
 * device afterwards. SendMagicPacket sends either once to a configured address or, for the limited
 * broadcast address, once on each local interface.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.Discovery;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing
{
    public class WakeOnLanProcessor : ActionProcessorBase, IWakeOnLanProcessor
    {
        private readonly IDeviceStateService _deviceStateService;

        public override bool IsBusyDuringAction => false;
        public override bool IsOnlineRequired => false;
        /// <summary>
        /// The configured wait is in seconds, so 30 gives 30000 ms; WakeUp reuses it to cap how
        /// long the packet sends may take.
        /// </summary>
        public override int TotalTimeoutMilliseconds => _config.WakeOnLanWaitSeconds * 1000;

        public WakeOnLanProcessor(
            ILogger<WakeOnLanProcessor> logger,
            IDeviceService deviceService,
            Commands cmds,
            IOptions<DeviceManagementConfig> options,
            IDeviceStateService deviceStateService)
            : base(logger, deviceService, cmds, options)
        {
            _deviceStateService = deviceStateService;
        }


        protected override async Task<List<ProcessorResult>> Start()
        {
            var tasks = new List<Task<ProcessorResult>>();
            foreach (var dev in GetDevices())
            {
                // Devices that are already online get no entry in the result list; they only get a
                // state re-evaluation.
                if (dev.CurrentStates.ConnectionState == ConnectionState.Online) // only wake if not just the OperatingState changed !
                {
                    _deviceStateService.RequestStateTransition(Trigger.Evaluate, dev);
                    _logger.LogInformation($"Don't send magic-packet for device <{dev.Key}> as it is not offline but <{dev.CurrentStates.ConnectionState}/{dev.CurrentStates.OperatingState}>");
                    continue;
                }

                _logger.LogDebug("Send magic-packet for device " + dev.Key);
                tasks.Add(WakeUp(dev));
            }

            // All wake-ups run concurrently, so the total time is set by the slowest device rather
            // than the sum of all of them.
            var results = await Task.WhenAll(tasks);
            return results.ToList();
        }

        private async Task<ProcessorResult> WakeUp(Device dev)
        {
            var payload = GetPayload<WakeOnLanActionPayloadDto>();
            try
            {
                var sendTaskList = new List<Task>();

                // Each non-empty MAC gets its own send, so a device with both wired MACs and a
                // WLAN MAC receives three packets.
                List<string?> knownMacs = new() { dev.Mac1, dev.Mac2, dev.MacWlan };
                foreach (var m in knownMacs)
                {
                    if (!string.IsNullOrEmpty(m)) sendTaskList.Add(SendMagicPacket(dev.SerialNumber, NetworkHelper.Mac2Array(m), _config.WakeOnLanPort));
                }

                if (!sendTaskList.Any()) // no mac known
                {
                    _logger.LogWarning("/S={serial} Mac address unknown", dev.SerialNumber);
                    return ProcessorResult.Failed(dev.DeviceId, "Mac address unknown", ApiResponseCode.None);
                }

                // WhenAny returns when the sends finish or the timeout elapses, whichever comes
                // first. A faulted send does not throw at this point, so the method continues
                // either way.
                await Task.WhenAny(Task.WhenAll(sendTaskList), Task.Delay(TotalTimeoutMilliseconds));

                if (payload.WaitForOnline)
                {
                    // The timeout here is passed in seconds, unlike TotalTimeoutMilliseconds.
                    var isOnline = await _deviceStateService.WaitUntilOnline(dev, _totalCancToken, isConnectedVZ: false, timeout: _config.WakeOnLanWaitSeconds);
                    return (isOnline) ? ProcessorResult.Succeded(dev.DeviceId) : ProcessorResult.Failed(dev.DeviceId, "Timeout expired", ApiResponseCode.None);
                }

                return ProcessorResult.Succeded(dev.DeviceId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, dev.Address + ": Unexpected exception occurred");
                return ProcessorResult.Failed(dev.DeviceId, ex, ApiResponseCode.None);
            }
            finally
            {
                // Runs on success, on failure and on the unknown-MAC early return, so every
                // attempted device is re-evaluated.
                _deviceStateService.RequestStateTransition(Trigger.Evaluate, dev);
            }
        }

        private async Task SendMagicPacket(string serial, byte[] mac, int port)
        {
            var packet = NetworkHelper.CreateMagicPacket(mac);
            var target = IPAddress.Parse(_config.WakeOnLanAddress);
            if (!target.Equals(IPAddress.Broadcast))
            {
                // a configured (directed or unicast) address: send once, routed by the system
                using var directClient = new UdpClient { EnableBroadcast = true };
                await directClient.SendAsync(packet, packet.Length, new IPEndPoint(target, port));
                return;
            }
            // For the limited broadcast, each interface gets its own socket bound to its address,
            // so the packet leaves on every interface. A null list sends nothing and reports no
            // error.
            var interfaces = NetworkHelper.GetInterfaces();
            if (interfaces == null) return;

            foreach (var intf in interfaces)
            {
                _logger.LogTrace("/S={serial} Send magic packet on {interfaceAddress}/{interfaceName} for {mac} ...", serial, intf.Address.ToString(), intf.InterfaceName, string.Join(":", mac));

                // we are not reusing the udcprovider from multicast because here we need to set broadcast=true!
                using var client = new UdpClient(new IPEndPoint(intf.Address, port)) { EnableBroadcast = true };
                // Connect fixes the default remote endpoint, which lets SendAsync be called
                // without one.
                client.Connect(new IPEndPoint(IPAddress.Broadcast, port));
                await client.SendAsync(packet, packet.Length);
                client.Close();
            }
        }
    }
}
