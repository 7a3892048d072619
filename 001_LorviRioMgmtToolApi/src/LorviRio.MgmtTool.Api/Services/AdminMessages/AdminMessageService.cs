/*
 * A hosted background service that starts the admin message delegator with the host's stopping
 * token, then logs that it started. UserTrigger only holds a user principal, a correlation id and
 * a message id.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Api.Interfaces;

namespace LorviRio.MgmtTool.Api.Services.AdminMessages
{
    class UserTrigger
    {
        public System.Security.Claims.ClaimsPrincipal User { get; set; }

        public string CorrelationId { get; set; }

        public int MessageId { get; set; }
    }


    public class AdminMessageService : BackgroundService
    {
        private readonly ILogger<AdminMessageService> _logger;

        private IAdminMessageDelegator _messageDelegator;

        public AdminMessageService(ILogger<AdminMessageService> logger, IAdminMessageDelegator messageHandler)
        {
            _logger = logger;
            _messageDelegator = messageHandler;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The "Started" message is logged only after the task returned by Start completes.
            await _messageDelegator.Start(stoppingToken);

            _logger.LogInformation("- Init: Started AdminMessageDelegator");
        }
    }
}
