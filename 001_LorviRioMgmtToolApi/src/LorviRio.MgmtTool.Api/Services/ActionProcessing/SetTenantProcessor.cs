/*
 * Assigns the devices selected for the action to the tenant named in the payload. It does this
 * only through device metadata, keyed by serial number, and sends no command to the devices. It
 * reports a success for every device whatever the metadata update returns.
 */
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing
{
    public class SetTenantProcessor : ActionProcessorBase, ISetTenantProcessor
    {
        #region Override Properties
        /// <summary>
        /// Both base-class flags are set to false for this action.
        /// </summary>
        public override bool IsBusyDuringAction => false;
        public override bool IsOnlineRequired => false;
        #endregion

        #region Fields and Properties
        private readonly IUnitOfWork _unitOfWork;
        private readonly IDeviceStateService _deviceStateService;
        private readonly IDeviceMetaService _deviceMetaService;
        #endregion

        #region Constructor
        public SetTenantProcessor(ILogger<SetTenantProcessor> logger,
                                                  IDeviceService deviceService,
                                                  Commands cmds,
                                                  IOptions<DeviceManagementConfig> options,
                                                  IDeviceStateService deviceStateService,
                                                  IDeviceMetaService deviceMetaService,
                                                  IServiceScopeFactory scopeFactory) :
                                                                   base(logger, deviceService, cmds, options)
        {
            // The unit of work comes from a scope created just for this processor, not from
            // constructor injection.
            var serviceProvider = scopeFactory.CreateScope().ServiceProvider;
            _unitOfWork = serviceProvider.GetRequiredService<IUnitOfWork>();
            _deviceStateService = deviceStateService;
            _deviceMetaService = deviceMetaService;
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// All the work is synchronous, and the list is wrapped in a completed task to fit the
        /// async base signature.
        /// </summary>
        protected override Task<List<ProcessorResult>> Start()
        {
            var devices = GetDevices();
            var payload = GetPayload<SetTenantActionPayloadDto>();
            var tenantId = payload.TenantId;
            var serialNumbers = devices.Select(d => d.SerialNumber).ToList();

            // no need to check for return value since we are just updating the metadata
            _deviceMetaService.GetOrCreateMetaDatas(serialNumbers, tenantId, null, true, true);
            // Results are keyed by serial number, not by DeviceId as in the other processors. For
            // example, two devices give two results marked true.
            var processorResults = serialNumbers.Select(serialNumber => new ProcessorResult(serialNumber, true)).ToList();
            return Task.FromResult(processorResults);
        }
        #endregion
    }

}
