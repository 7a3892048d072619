/*
 * Starts firmware updates for every device selected by each entry of the action's payload array
 * and collects one result per started update. An entry can describe a connected device, which then
 * replaces the selected device as the update target and borrows its address. Targets that are none
 * of the supported kinds are skipped with a warning. A configuration flag picks between a worker
 * the factory creates per device type and the single injected worker. All updates run concurrently
 * and are awaited together, and their results are read in the order they were started.
 */
using Microsoft.Extensions.Options;
using AutoMapper;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing;

public class FirmwareUpdateProcessor : ActionProcessorBase, IFirmwareUpdateProcessor
{
    /// <summary>
    /// Budget for the whole action: 1 × 1000 × 60 × 60 × 24 = 86,400,000 ms, which is 24 hours and
    /// still fits in an int.
    /// </summary>
    public override int TotalTimeoutMilliseconds => 1 * 1000 * 60 * 60 * 24;

    private readonly IMapper _mapper;
    private readonly IDeviceTypeService _deviceTypeService;
    private readonly IFWUpdateWorkerDeprecated _fwUpdateWorker;
    private readonly IFwUpdateFactory _fwUpdateFactory;

    public FirmwareUpdateProcessor(ILogger<FirmwareUpdateProcessor> logger, IDeviceService deviceService,
        Commands cmds, IOptions<DeviceManagementConfig> options, IDeviceTypeService deviceTypeService, IMapper mapper,
        IFWUpdateWorkerDeprecated fWUpdateWorker, IFwUpdateFactory fwUpdateFactory) : base(logger, deviceService, cmds, options)
    {
        _mapper = mapper;
        _deviceTypeService = deviceTypeService;
        _fwUpdateWorker = fWUpdateWorker;
        _fwUpdateFactory = fwUpdateFactory;
    }

    protected override async Task<List<ProcessorResult>> Start()
    {
        // A list of pairs rather than a dictionary, so two entries that select the same device id
        // each keep their task; the key is used only for logging.
        var fwUpdateTasks = new List<KeyValuePair<string, Task<ProcessorResult>>>();
        var results = new List<ProcessorResult>();
        var payload = GetPayload<FirmwareActionPayloadDto[]>();

        payload.ToList().ForEach((updatePayload) =>
        {
            GetDevices(updatePayload).ForEach((selectedDevice) =>
            {
                var device = selectedDevice;

                if (updatePayload.ConnectedDevice != null)
                {
                    // The connected device is built from the payload description, not loaded, and
                    // its type is resolved from the payload's type value.
                    var connectedDevice = _mapper.Map<Device>(updatePayload.ConnectedDevice);
                    connectedDevice.DeviceType = _deviceTypeService.GetDeviceType(updatePayload.ConnectedDevice.Type);
                    connectedDevice.IsConnectedVZ = true;
                    connectedDevice.Address = selectedDevice.Address;

                    device = connectedDevice;
                }

                // Plausibility check
                if (!device.IsCB && !device.IsVZ1 && !device.IsVZ2)
                {
                    // Reached when the target (the connected device, if one was given) is none of
                    // the three kinds; such a device gets no task and no result, so the result
                    // list can be shorter than the device list.
                    _logger.LogWarning($"Device <{selectedDevice.Key}> does not support RallaRen");
                    return;
                }

                if (_config.UseNewFwUpdate)
                {
                    var fwUpdateWorker = _fwUpdateFactory.Create(device.DeviceType);
                    // Both branches pass the token tied to the total timeout, plus both the target
                    // device and the originally selected device.
                    var task = fwUpdateWorker.ExecuteFWUpdate(_totalCancToken, updatePayload, device, selectedDevice);
                    fwUpdateTasks.Add(new KeyValuePair<string, Task<ProcessorResult>>(selectedDevice.DeviceId, task));
                }
                else
                {
                    var task = _fwUpdateWorker.ExecuteFWUpdate(_totalCancToken, updatePayload, device, selectedDevice);
                    fwUpdateTasks.Add(new KeyValuePair<string, Task<ProcessorResult>>(selectedDevice.DeviceId, task));
                }
            });
        });

        // If any update task faults, this await rethrows and no results are collected; with no
        // tasks it completes at once and an empty list is returned.
        await Task.WhenAll(fwUpdateTasks.Select(t => t.Value).ToArray());

        foreach (var task in fwUpdateTasks)
        {
            var deviceSerial = task.Key;
            // Result does not block here because WhenAll has already completed every task.
            var result = task.Value.Result;
            _logger.LogDebug("/S={serial} finished with <{apiResponseCode}>", deviceSerial, result.ResponseCode);
            results.Add(result);
        }

        return results;
    }
}
