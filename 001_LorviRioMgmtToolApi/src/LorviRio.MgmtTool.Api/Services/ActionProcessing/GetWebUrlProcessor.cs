/*
 * Asks the web UI service for a URL for every selected device in parallel, turns each URL into a
 * success or failure result, and pushes it to the requesting client connection when one is known.
 * If an exception occurs, the devices that are not yet reported get failures. Afterwards, on every
 * path, each device is asked to re-evaluate its state.
 */
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.SignalR;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Hubs.DeviceState;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing;

public class GetWebUrlProcessor : ActionProcessorBase, IGetWebUrlProcessor
{
    /// <summary>
    /// The configured value is in seconds; for example 30 gives 30,000 ms.
    /// </summary>
    public override int TotalTimeoutMilliseconds => _config.DownloadWebUiTimeout * 1000;
    private readonly IWebUiService _webUiService;
    private readonly IHubContext<WebAppHub, IWebAppHubClient> _deviceHub;
    private readonly IDeviceStateService _deviceStateService;

    public GetWebUrlProcessor(ILogger<GetWebUrlProcessor> logger, IDeviceService deviceService,
        Commands cmds, IOptions<DeviceManagementConfig> options, IWebUiService webUiService,
        IHubContext<WebAppHub, IWebAppHubClient> clientHub, IDeviceStateService deviceStateService) : base(logger, deviceService, cmds, options)
    {
        _webUiService = webUiService;
        _deviceHub = clientHub;
        _deviceStateService = deviceStateService;
    }

    protected override async Task<List<ProcessorResult>> Start()
    {
        var payload = GetPayload<PayloadBaseDto>();
        var results = new List<ProcessorResult>();

        try
        {
            // Keyed by device id: a second device with the same id makes Add throw, and that
            // exception lands in the catch block below.
            var tasks = new Dictionary<string, Task<string>>();

            GetDevices().ForEach((dev) =>
            {
                tasks.Add(dev.DeviceId, _webUiService.GetWebUrl(_totalCancToken, dev, _context));
            });

            await Task.WhenAll(tasks.Values.ToArray());

            foreach (var task in tasks)
            {
                var deviceId = task.Key;
                var url = task.Value.Result;
                // A null or empty URL counts as a failure, but it is still sent to the hub client
                // in the response.
                var success = !string.IsNullOrEmpty(url);

                results.Add(success ? ProcessorResult.Succeded(deviceId) : ProcessorResult.Failed(deviceId, "URL retrieval failed"));
                _logger.LogDebug($"OnOpenWebUrl/WebUi: <{url}>");

                // Without a connection id, results are only returned and not pushed to a client.
                if (!string.IsNullOrEmpty(_context.ConnectionId))
                {
                    await _deviceHub.Clients.Client(_context.ConnectionId).OnOpenWebUrl(_context.ActionId, new GetWebUiResponseDto { Url = url });
                }
            }

            return results;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Cannot get web url for >{string.Join(", ", GetDevices().Select(x => x.Key))}>");
            // Results are added in device order, so skipping results.Count devices marks only the
            // unreported ones as failed; with three devices and one result already added, the
            // second and third get failures.
            foreach (var dev in GetDevices().Skip(results.Count))
            {
                results.Add(ProcessorResult.Failed(dev.DeviceId, "URL retrieval failed"));
            }
        }
        finally
        {
            // Runs on success and on failure, after the return value of the try block has been
            // fixed.
            GetDevices().ForEach((dev) =>
            {
                _deviceStateService.RequestStateTransition(Trigger.Evaluate, dev);
            });
        }

        return results;
    }
}
