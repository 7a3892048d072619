using System.Security.Claims;
using LorviRio.MgmtTool.Api.Interfaces;

namespace LorviRio.MgmtTool.Api.Models
{
    /// <summary>
    /// Who triggered a user action, with which payload, and where its response goes (hub connection and action id of the web-app).
    /// </summary>
    public class UserActionContext
    {
        public const string CONNECTION_ID_HEADER = "connection-id";
        public const string ACTION_ID_HEADER = "action-id";
        public const string CORRELATION_ID_HEADER = "x-correlation-id";

        /// <summary>
        /// Context of an action triggered by the system (no caller to answer).
        /// </summary>
        public UserActionContext(object Payload)
        {
            this.Payload = Payload;
            DeviceIds = Payload switch
            {
                IActionPayload single => single.DeviceIds ?? [],
                IEnumerable<IActionPayload> many => many.SelectMany(p => p.DeviceIds ?? []).Distinct().ToList(),
                _ => [],
            };
        }

        /// <summary>
        /// Context of an action triggered by a request of the web-app.
        /// </summary>
        public UserActionContext(HttpContext httpContext, object Payload) : this(Payload)
        {
            User = httpContext?.User;
            var headers = httpContext?.Request?.Headers;
            if (headers == null)
                return;
            ConnectionId = headers[CONNECTION_ID_HEADER].FirstOrDefault();
            ActionId = Guid.TryParse(headers[ACTION_ID_HEADER].FirstOrDefault(), out var actionId) ? actionId : null;
            CorrelationId = headers[CORRELATION_ID_HEADER].FirstOrDefault();
        }

        public object Payload { get; }

        public List<string> DeviceIds { get; }

        public string ConnectionId { get; }

        public Guid? ActionId { get; }

        public ClaimsPrincipal User { get; }

        public string CorrelationId { get; }
    }
}
