/*
 * Polls the LAN and WLAN MAC addresses of devices reported by GetTransisted2Online and stores any
 * that changed. Init subscribes Handle_DeviceChanged. The handler reloads the affected devices
 * with all properties after DelayTask. The DeviceType of each device decides how many interfaces
 * to query. For each device, the reads run concurrently and are awaited together. Non-empty values
 * that differ from the stored ones are written in a single UpdateDevice call, and the change is
 * logged.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services;

public class MacAddressRetriever : StaticInfoRetriever.InfoRetrieverBase, IStaticInfoRetriever
{
    private readonly Commands _cmds;
    private readonly DeviceManagementConfig _options;
    protected override int DelayTime => 2500;

    public MacAddressRetriever(ILogger<MacAddressRetriever> logger, 
        IDeviceService deviceService,
        Commands cmds,
        IOptions<DeviceManagementConfig> options) : base(deviceService, logger)
    {
        _cmds = cmds;
        _options = options.Value;
    }


    public void Init()
    {
        _deviceService.SubscribeDeviceChanges(nameof(MacAddressRetriever), Handle_DeviceChanged);
    }

    private void Handle_DeviceChanged(IEnumerable<Models.DeviceChangedModel> changedModels)
    {
        var modifiedStateDevices = GetTransisted2Online(changedModels);
        if (!modifiedStateDevices.Any()) return;

        _ = Task.Run(async () =>
        {
            await DelayTask;
            // One token source is shared by every device in the batch, so the timeout bounds the
            // total polling time. The finally block disposes it.
            var cts = new CancellationTokenSource(_options.CommunicationTimeout);
            try
            {
                // Devices are reloaded by serial number with all properties, and the loop works on
                // these reloaded objects. DeviceType and the current MACs come from them, not from
                // the change entries.
                var devs = _deviceService.Get(modifiedStateDevices.Select(x => x.Device.SerialNumber), Interfaces.DeviceReadOptions.AllProperties);
                foreach (var d in devs)
                {
                    var updateRequired = false;
                    // The old values are kept only for the log line below.
                    var oldMac1 = d.Mac1;
                    var oldMac2 = d.Mac2;
                    var oldMacWlan = d.MacWlan;

                    Task<string> tMac1 = null;
                    Task<string> tMac2 = null;
                    Task<string> tMacWlan = null;
                    // Only reads that were actually started are added here, so Task.WhenAll never
                    // receives a null task.
                    var tasks = new List<Task<string>>();

                    // Devices that are neither VZ2 nor CB get no reads and no update.
                    if (d.IsVZ2 || d.IsCB)
                    {
                        if (d.IsVZ2)
                        {
                            // The per-type counts decide which interfaces are polled. Example: a
                            // CB type with MacPollingLanInterfaces 2 and MacPollingWlanInterfaces
                            // 1 starts three reads. With a LAN count of 1, only the primary read
                            // starts. VZ2 devices never get a WLAN read.
                            if (d.DeviceType.MacPollingLanInterfaces >= 1)
                                tMac1 = GetVZ2Mac(cts.Token, d, VZ2InterfaceType.VZ2_cornet_primary_lan);
                            if (d.DeviceType.MacPollingLanInterfaces >= 2)
                                tMac2 = GetVZ2Mac(cts.Token, d, VZ2InterfaceType.VZ2_corenet_secondary_lan);
                        }
                        else if (d.IsCB)
                        {
                            if (d.DeviceType.MacPollingLanInterfaces >= 1)
                                tMac1 = GetCBMac(cts.Token, d, CBInterfaceType.PrimaryLan);
                            if (d.DeviceType.MacPollingLanInterfaces >= 2)
                                tMac2 = GetCBMac(cts.Token, d, CBInterfaceType.SecondaryLan);
                            if (d.DeviceType.MacPollingWlanInterfaces >= 1)
                                tMacWlan = GetCBMac(cts.Token, d, CBInterfaceType.WLan);
                        }

                        if (tMac1 != null) tasks.Add(tMac1);
                        if (tMac2 != null) tasks.Add(tMac2);
                        if (tMacWlan != null) tasks.Add(tMacWlan);

                        // With an empty list, for example when all counts are 0, this completes at
                        // once and every result below is null.
                        await Task.WhenAll(tasks);

                        // The ?. operator gives null for reads that were never started. Together
                        // with IsNullOrEmpty, this skips both unstarted and failed reads. A stored
                        // MAC is therefore never cleared, only replaced by a differing non-empty
                        // value.
                        if (!string.IsNullOrEmpty(tMac1?.Result) && tMac1?.Result != d.Mac1)
                        {
                            updateRequired = true;
                            d.Mac1 = tMac1.Result;
                        }

                        if (!string.IsNullOrEmpty(tMac2?.Result) && tMac2?.Result != d.Mac2)
                        {
                            updateRequired = true;
                            d.Mac2 = tMac2.Result;
                        }

                        if (!string.IsNullOrEmpty(tMacWlan?.Result) && tMacWlan?.Result != d.MacWlan)
                        {
                            updateRequired = true;
                            d.MacWlan = tMacWlan.Result;
                        }
                    }

                    if (updateRequired)
                    {
                        var logs = new List<string>();
                        // The log lists every polled interface as old->new, whether it changed or
                        // not.
                        if (d.DeviceType.MacPollingLanInterfaces >= 1) logs.Add($"MAC 1: {oldMac1}->{d.Mac1}");
                        if (d.DeviceType.MacPollingLanInterfaces >= 2) logs.Add($"MAC 2: {oldMac2}->{d.Mac2}");
                        if (d.DeviceType.MacPollingWlanInterfaces >= 1) logs.Add($"WLAN: {oldMacWlan}->{d.MacWlan}");

                        _logger.LogInformation($"Device <{d.Key}> ({d.DeviceType.Key}), {string.Join(", ", logs)}");
                        // The call is not awaited. All three MACs are written together even if
                        // only one changed.
                        UpdateDevice(d.SerialNumber, _ =>
                        {
                            _.Mac1 = d.Mac1;
                            _.Mac2 = d.Mac2;
                            _.MacWlan = d.MacWlan;
                        });
                    }

                    tMac1 = null;
                    tMac2 = null;
                    tMacWlan = null;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in MacAddressRetriever");
            }
            finally
            {
                cts.Dispose();
            }
        });
    }

    private async Task<string> GetCBMac(CancellationToken cancellationToken, Dal.Models.Device dev, CBInterfaceType desired)
    {
        _logger.LogTrace("/S={serial} GetCBMac({interfaceType}) ...", dev.SerialNumber, desired);
        var readMacRes = await _cmds.GetCBMACAddress(cancellationToken, dev, desired);
        // Any communication result other than None becomes an empty string, which the caller
        // treats as no value.
        if (readMacRes.CommResult == CommResults.None) return readMacRes.Value;

        return string.Empty;
    }

    private async Task<string> GetVZ2Mac(CancellationToken cancellationToken, Dal.Models.Device dev, VZ2InterfaceType desired)
    {
        _logger.LogTrace("/S={serial} GetVZ2Mac({interfaceType}) ...", dev.SerialNumber, desired);
        var readMacRes = await _cmds.GetVZ2MACAddress(cancellationToken, dev, desired);
        if (readMacRes.CommResult == CommResults.None) return readMacRes.Value;

        return string.Empty;
    }
}
