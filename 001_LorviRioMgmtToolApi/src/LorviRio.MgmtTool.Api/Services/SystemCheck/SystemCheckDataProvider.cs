/*
 * Holds the state shared by the check loop and the web-app. SystemCheckService waits on
 * ManualTrigger and hands each finished run to Update, which stores it and broadcasts it to all
 * hub clients. Clients that connect later are sent the stored result.
 */
using Microsoft.AspNetCore.SignalR;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Hubs.DeviceState;
using LorviRio.MgmtTool.Api.Services.SystemCheck.Actions;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Services.SystemCheck;

/// <summary>
/// Holds the latest system-check result and publishes it to the web-app
/// </summary>
public class SystemCheckDataProvider : ISystemCheckDataProvider
{
    private readonly IHubContext<WebAppHub, IWebAppHubClient> _hubContext;
    private readonly IServiceScopeFactory _scopeFactory;

    public SystemCheckDto LatestResult { get; private set; }

    /// <summary>
    /// Set to run the system-check now
    /// </summary>
    public AutoResetEvent ManualTrigger { get; } = new(false);

    public SystemCheckDataProvider(IHubContext<WebAppHub, IWebAppHubClient> hubContext, IServiceScopeFactory scopeFactory,
        IHubClientInfoProvider hubClientInfoProvider)
    {
        _hubContext = hubContext;
        _scopeFactory = scopeFactory;
        // This is registered once, in the constructor, so every newly connected client is sent the
        // stored result.
        hubClientInfoProvider.SubscribeClientConnection(ApplyToClient);
    }

    public void Run()
    {
        // An AutoResetEvent holds only one signal, so several calls made before the loop wakes
        // lead to a single run.
        ManualTrigger.Set();
    }

    public async Task Update(SystemCheckDto result)
    {
        LatestResult = result;
        await _hubContext.Clients.All.OnSystemCheckExecuted(result);
    }

    public async Task Trigger(SystemCheckAction action)
    {
        using var scope = _scopeFactory.CreateScope();
        // Each action runs in its own scope, which is disposed afterwards. An action value with no
        // keyed registration makes the lookup throw to the caller.
        await scope.ServiceProvider.GetRequiredKeyedService<ISystemCheckAction>(action).Run();
    }

    private async void ApplyToClient(ClientRegistration clientRegistration)
    {
        // The result is copied once, so the null check and the send use the same result even if
        // Update replaces it in between.
        var result = LatestResult;
        try
        {
            if (result != null)
                await _hubContext.Clients.Client(clientRegistration.ConnectionId).OnSystemCheckExecuted(result);
        }
        catch (Exception)
        {
            // the client is gone; it gets the next result
        }
    }
}
