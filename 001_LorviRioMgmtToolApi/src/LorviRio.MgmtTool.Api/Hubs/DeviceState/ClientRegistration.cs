using System.Collections.Generic;

namespace LorviRio.MgmtTool.Api.Hubs.DeviceState
{
    /// <summary>
    /// A client connected to the web-app hub and the tenants it may see
    /// </summary>
    public class ClientRegistration
    {
        public string ConnectionId { get; set; }

        public bool AllTenants { get; set; }

        public List<int> TenantIds { get; set; } = new List<int>();
    }
}
