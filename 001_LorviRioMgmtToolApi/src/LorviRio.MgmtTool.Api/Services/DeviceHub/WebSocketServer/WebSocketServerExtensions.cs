/*
 * Service registration and request mapping for the websocket hub. AddWebSocketService registers
 * its parts as singletons, and MapWebSocketManager routes one path to a WebSocketHubBase after
 * letting it register its command processors.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection.Extensions;
using LorviRio.MgmtTool.Api.Services.DeviceHub.CommandProcessing;
using LorviRio.MgmtTool.Api.Services.DeviceHub.Onboarding;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;

public static class WebSocketServerExtensions
{
	/// <summary>
	/// Registers the management hub with its connection manager, command processors, device registrations and onboarding.
	/// The connection manager is needed even with the hub switched off.
	/// </summary>
	public static IServiceCollection AddWebSocketService(this IServiceCollection services)
	{
		// TryAdd keeps any implementation registered earlier for the same service type.
		services.TryAddSingleton<IWebSocketConnectionManager, WebSocketConnectionManager>();
		services.TryAddSingleton<ManagementHub>();

		services.TryAddSingleton<CommandResponseProcessor>();
		services.TryAddSingleton<ProxyProcessor>();
		services.TryAddSingleton<ProxyResponseProcessor>();
		services.TryAddSingleton<SinkProcessor>();

		// Plain AddSingleton, not TryAdd, so these processors sit side by side and resolve
		// together as IEnumerable<IClientCommandProcessor>; calling this method twice registers
		// each of them twice.
		services.AddSingleton<IClientCommandProcessor, LoginRemoteProcessor>();
		services.AddSingleton<IClientCommandProcessor, CBPowerCommandProcessor>();
		services.AddSingleton<IClientCommandProcessor, PowerDownModeCommandProcessor>();
		services.AddSingleton<IClientCommandProcessor, PresentingStateCommandProcessor>();
		services.AddSingleton<IClientCommandProcessor, AdminMessageStateCommandProcessor>();
		services.AddSingleton<IClientCommandProcessor, FWDownloadProgressCommandProcessor>();
		services.AddSingleton<IClientCommandProcessor, FWUpdateProgressCommandProcessor>();
		services.AddSingleton<IClientCommandProcessor, FWUpdateRaucProgressCommandProcessor>();

		services.TryAddSingleton<IDeviceRegistrationManager, DeviceRegistrationManager>();
		services.TryAddSingleton<IOnboardingService, OnboardingService>();
		return services;
	}

	/// <summary>
	/// Hands the websocket requests on path <paramref name="at"/> to <paramref name="handler"/>
	/// </summary>
	public static IApplicationBuilder MapWebSocketManager(this IApplicationBuilder app, PathString at, WebSocketHubBase handler)
	{
		// Processors are registered once, at mapping time, from the root service provider, not per
		// request.
		handler.RegisterCommandProcessors(app.ApplicationServices);
		return app.Map(at, builder => builder.Run(async context =>
		{
			// Plain HTTP requests on this path get 400.
			if (!context.WebSockets.IsWebSocketRequest)
			{
				context.Response.StatusCode = StatusCodes.Status400BadRequest;
				return;
			}
			await handler.HandleAsync(context);
		}));
	}
}
