/*
 * Keeps a process-wide table of connected web-app clients and the tenants each may see, so other
 * code can pick connection ids by tenant. A client is added on connect, with tenant access taken
 * from its token as for HTTP requests, and removed on disconnect. Subscribers are told of a new
 * client only after the base connect handling has finished.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using LorviRio.MgmtTool.Api.Services;

namespace LorviRio.MgmtTool.Api.Hubs.DeviceState
{
    /// <summary>
    /// SignalR hub of the web application (/signalr/devicedata); keeps the connected clients with their tenant access
    /// </summary>
    [Authorize]
    public class WebAppHub : Hub<IWebAppHubClient>
    {
        /// <summary>
        /// Static because SignalR creates a new hub instance for each call; keyed by connection id,
        /// so a reconnect with a new id becomes a new entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ClientRegistration> _clients = new ConcurrentDictionary<string, ClientRegistration>();

        private readonly IHubClientInfoProvider _hubClientInfoProvider;
        private readonly IServiceProvider _serviceProvider;

        public WebAppHub(IHubClientInfoProvider hubClientInfoProvider, IServiceProvider serviceProvider)
        {
            _hubClientInfoProvider = hubClientInfoProvider;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// A client with all-tenant access matches any tenant id; other clients match only when
        /// their list contains it.
        /// </summary>
        public static List<string> GetClientsWithTenantAccess(int tenantId) =>
            _clients.Values.Where(c => c.AllTenants || c.TenantIds.Contains(tenantId)).Select(c => c.ConnectionId).ToList();

        public static List<string> GetClientsWithAllTenantAccess() =>
            _clients.Values.Where(c => c.AllTenants).Select(c => c.ConnectionId).ToList();

        public static List<ClientRegistration> GetRegistrationsForSpecificTenantAccess() =>
            _clients.Values.Where(c => !c.AllTenants).ToList();

        /// <summary>
        /// Tenant access comes from a tenant service built over this connection's HttpContext, so
        /// it reflects the connecting user rather than any ambient request.
        /// </summary>
        public override async Task OnConnectedAsync()
        {
            // tenant access as for the requests of this user
            var tenantService = ActivatorUtilities.CreateInstance<TokenTenantService>(_serviceProvider,
                new HttpContextAccessor { HttpContext = Context.GetHttpContext() });

            var registration = new ClientRegistration
            {
                ConnectionId = Context.ConnectionId,
                AllTenants = !tenantService.ApplyTenantFilter,
                TenantIds = tenantService.VisibleTenantIds,
            };
            _clients[Context.ConnectionId] = registration;

            await base.OnConnectedAsync();
            await _hubClientInfoProvider.OnClientConnected(registration);
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            _clients.TryRemove(Context.ConnectionId, out _);
            return base.OnDisconnectedAsync(exception);
        }
    }
}
