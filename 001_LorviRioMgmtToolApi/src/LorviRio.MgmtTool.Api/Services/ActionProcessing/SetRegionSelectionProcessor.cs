/*
 * Changes the wireless region and country setting on every device selected for the action, running
 * all devices at the same time. For each device, the country code from the payload decides both
 * the country value and one of two regions, and these are sent in one command. If the command
 * succeeds, the device is asked to shut down, and it loses its RallaRen communicator only if that
 * request is accepted. Each device produces exactly one ProcessorResult: success, failure, or an
 * exception turned into a failure.
 */
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing
{
    public class SetRegionSelectionProcessor : ActionProcessorBase, ISetRegionSelectionProcessor
    {
        #region Fields and Properties
        /// <summary>
        /// Used to drop a device's communicator once its shutdown has been accepted.
        /// </summary>
        private readonly IRallaRenCommunicator _rallaRenCommunicator;
        private readonly IDeviceStateService _deviceStateService;
        #endregion

        #region Constructor
        public SetRegionSelectionProcessor(ILogger<SetRegionSelectionProcessor> logger,
                                                              IDeviceService deviceService,
                                                              Commands cmds,
                                                              IOptions<DeviceManagementConfig> options,
                                                              IDeviceStateService deviceStateService,
                                                              IRallaRenCommunicator rallaRenCommunicator) :
                                                                        base(logger, deviceService, cmds, options)
        {
            _rallaRenCommunicator = rallaRenCommunicator;
            _deviceStateService = deviceStateService;
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// The payload is read once and its country code is shared by all devices; Task.WhenAll
        /// returns the results in the same order as GetDevices.
        /// </summary>
        protected override async Task<List<ProcessorResult>> Start()
        {
            var payload = GetPayload<SetRegionSelectionPayloadDto>();
            var results = await Task.WhenAll(GetDevices().Select(dev => SetRegionSelection(dev, payload.CountryCode)));
            return results.ToList();
        }
        #endregion

        #region Private Methods

        private async Task<ProcessorResult> SetRegionSelection(Device dev, string countryCode)
        {
            // Identifies the device in log messages, for example "SetRegionSelection(<address>)".
            var functionName = $"{nameof(SetRegionSelection)}({dev.Address})";
            try
            {
                // Codes in this list map to Region1 and every other code maps to Region2; matching
                // is on the upper-cased input.
                var fccCountries = new[] {
                                          "US",
                                          "CA",
                                          "AU",
                                          "NZ",
                                          "MY"
                                         };
                // For example, "ca" becomes "CA" and gives Region1, while "de" gives Region2. A
                // null code throws here and ends up as a failed result from the catch below.
                var regionSelection = fccCountries.Contains(countryCode.ToUpper()) ? CBReqionSelection.Region1 : CBReqionSelection.Region2;
                // The region is worked out first, but it is used only if the code also parses as a
                // CBCountrySelection value.
                if(Enum.TryParse<CBCountrySelection>(countryCode.ToUpper(), out var countrySelection))
                {
                    if(await _cmds.SetCBRegionSelection(_totalCancToken, dev, regionSelection, countrySelection) == CommResults.Ok)
                    {
                        // The result is a success as soon as the command succeeds, even if the
                        // shutdown transition is refused.
                        if(await _deviceStateService.RequestShutdownStateTransition(dev, _totalCancToken, false))
                        {
                            _rallaRenCommunicator.RemoveCommunicator(dev);
                        }
                        return ProcessorResult.Succeded(dev.DeviceId);

                    }
                    return ProcessorResult.Failed(dev.DeviceId, "Set WLAN-region command failed");
                }
                _logger.LogError($"Unknown countrycode {countryCode} received in {functionName}");
                return ProcessorResult.Failed(dev.DeviceId, $"Unknown countrycode {countryCode}");

            }
            catch (Exception ex)
            {


                // Any exception is logged and returned as a failure for this device, so
                // Task.WhenAll in Start does not fault.
                _logger.LogError(ex, $"{functionName}: Unexpected exception occurred.");
                return ProcessorResult.Failed(dev.DeviceId, ex);
            }
         

        }
        #endregion
    }
}
