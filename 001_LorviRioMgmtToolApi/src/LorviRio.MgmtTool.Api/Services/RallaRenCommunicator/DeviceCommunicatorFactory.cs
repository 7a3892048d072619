/*
 * Chooses and builds the communicator for a device from its type flags. The constructor resolves
 * the WebSocket connection manager, the command response processor and the command tag service
 * once, from a new scope. Every communicator this factory creates shares those same instances,
 * along with the injected loggers and logging options. Create tests the flags in a fixed order and
 * returns a new communicator on each call, or null when the device type is not known.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.DeviceHub.CommandProcessing;
using LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.RallaRenCommunicator
{
    public class DeviceCommunicatorFactory: IDeviceCommunicatorFactory
    {
        private readonly ILogger<CBCommunicator> _cbCommLogger;
        private readonly ILogger<VZCommunicator> _vzCommLogger;
        private readonly ILogger<VZ2Communicator> _vz2CommLogger;
        private readonly ICommandTagService _commandTagService;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<DeviceCommunicatorFactory> _logger;

        private readonly IWebSocketConnectionManager _socketConnectionManager;
        private readonly CommandResponseProcessor _commandResponseProcessor;
        private readonly IOptionsMonitor<LoggingConfig> _loggingOptionsMonitor;

        public DeviceCommunicatorFactory(
            IOptions<DeviceManagementConfig> deviceMgntConfig, 
            ILogger<DeviceCommunicatorFactory> logger, 
            ILogger<CBCommunicator> cbCommLogger, 
            ILogger<VZCommunicator> vzCommLogger, 
            ILogger<VZ2Communicator> vz2CommLogger, 
            IServiceScopeFactory scopeFactory, 
            IOptionsMonitor<LoggingConfig> loggingOptionsMonitor)
        {
            _cbCommLogger = cbCommLogger;
            _vzCommLogger = vzCommLogger;
            _vz2CommLogger = vz2CommLogger;
            _scopeFactory = scopeFactory;
            _logger = logger;
            _loggingOptionsMonitor = loggingOptionsMonitor;

            // The scope is created once, at construction time, so the three services below are
            // resolved a single time here and not on each Create call.
            var provider = scopeFactory.CreateScope().ServiceProvider;
            _socketConnectionManager = provider.GetRequiredService<IWebSocketConnectionManager>();
            _commandResponseProcessor = provider.GetRequiredService<CommandResponseProcessor>();
            _commandTagService = provider.GetRequiredService<ICommandTagService>();
        }

        public IDeviceCommunicator Create(Device dev, int timeout)
        {
            // Order decides the result when several flags are set: a device that is CB or a
            // connected VZ gets a CBCommunicator, even if IsVZ2 or IsVZ1 is also true.
            if (dev.IsCB || dev.IsConnectedVZ)
            {
                return new CBCommunicator(_cbCommLogger, _scopeFactory, dev, timeout, _socketConnectionManager, _commandResponseProcessor, _commandTagService, _loggingOptionsMonitor);
            }
            else if (dev.IsVZ2)
            {
                // VZ2Communicator takes the same dependencies as CBCommunicator because it derives
                // from it and only changes the login behaviour.
                return new VZ2Communicator(_vz2CommLogger, _scopeFactory, dev, timeout, _socketConnectionManager, _commandResponseProcessor, _commandTagService, _loggingOptionsMonitor);
            }
            else if (dev.IsVZ1)
            {
                // VZCommunicator receives no socket manager, response processor or tag service.
                return new VZCommunicator(_vzCommLogger, _scopeFactory, dev, timeout, _loggingOptionsMonitor);
            }
            else
            {
                // Callers must handle null here: a device with no DeviceType, or one whose type is
                // UNKNOWN, gets no communicator and only a trace log.
                if (dev.DeviceType is null)
                {
                    _logger.LogTrace("Unkown DeviceType of device <{devKey}> (DeviceTypeId = <{devDeviceTypeId}>). No communicator available", dev.Key, dev.DeviceTypeId);
                    return null;
                }
                else if ("UNKNOWN".Equals(dev.DeviceType.Type))
                {
                    _logger.LogTrace("Unkown DeviceType of device <" + dev.Key + ">. No communicator available");
                    return null;
                }
                else
                {
                    // A known type that matches none of the flags is treated as a caller error
                    // instead of returning null.
                    throw new ArgumentException("Unsupported DeviceType <" + dev.Key + ">");
                }
            }
        }
    }
}
