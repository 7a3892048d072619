/*
 * Sends feature pack keys, and for CB devices warranty keys, to devices. The payload is an array,
 * and each entry chooses its own devices. All entry and device pairs run at the same time. The
 * device type decides which command path is used. After every attempt a state Evaluate is
 * requested for the device, whatever the outcome.
 */
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing
{
    public class TransferFeaturePackProcessor : ActionProcessorBase, ITransferFeaturePackProcessor
    {
        #region Fields and Properties
        /// <summary>
        /// Used only to request the Evaluate transition after each transfer.
        /// </summary>
        private readonly IDeviceStateService _deviceStateService;
        #endregion

        #region Constructor
        public TransferFeaturePackProcessor(ILogger<TransferFeaturePackProcessor> logger,
                                                                IDeviceService deviceService,
                                                                Commands cmds,
                                                                IOptions<DeviceManagementConfig> options,
                                                                IDeviceStateService deviceStateService) :
                                                                          base(logger, deviceService, cmds, options)
        {
            _deviceStateService = deviceStateService;
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Each payload entry selects its own devices through GetDevices(p), and the pairs are
        /// flattened into one list of tasks. A device picked by two entries is therefore processed
        /// twice, at the same time, and yields two results.
        /// </summary>
        protected override async Task<List<ProcessorResult>> Start()
        {
            var transferPacks = GetPayload<TransferFeaturePackActionPayloadDto[]>();
            var results = await Task.WhenAll(transferPacks.ToList().SelectMany(p => GetDevices(p).Select(dev => TransferFeaturePack(dev, p.FeaturePackKey, p.WarrantyPackKey))));
            return results.ToList();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Basically a switch based on what device type we are trying to manipulate, transfers the feature pack
        /// (and for CB devices the warranty pack) to the device
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="featurePackKey"></param>
        /// <param name="warrantyPackKey"></param>
        /// <returns></returns>
        private async Task<ProcessorResult> TransferFeaturePack(Device dev, string featurePackKey, string warrantyPackKey)
        {

            try
            {
                // CB is checked before PF1, so a device flagged as both takes the CB path.
                if (dev.IsCB)
                {
                    return await TryTransferCBFeaturePack(dev, featurePackKey, warrantyPackKey);
                }
                if (dev.IsPF1)
                {
                    return await TrySetPF1FeaturePack(dev, featurePackKey);
                }
                // This failure also goes through the finally block, so even unsupported devices
                // are re-evaluated.
                return ProcessorResult.Failed(dev.DeviceId, $"Unsupported devicetype");


            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"{dev.Address}: Unexpected exception occurred");
                return ProcessorResult.Failed(dev.DeviceId, ex);
            }
            finally
            {
                // This runs after success, failure or an exception, so the device state is
                // re-evaluated after every attempt.
                _deviceStateService.RequestStateTransition(Trigger.Evaluate, dev);
            }

        }

        /// <summary>
        /// Set Featurepack and support year
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="featurePackKey"></param>
        /// <param name="warrantyPackKey"></param>
        /// <returns></returns>
        private async Task<ProcessorResult> TryTransferCBFeaturePack(Device dev, string featurePackKey, string warrantyPackKey)
        {
            try
            {

                // A null key skips that step. If both keys are null, the method reports success
                // without sending any command.
                if (featurePackKey != null)
                {

                    if (await _cmds.SetCBFeaturePacks(_totalCancToken, dev, featurePackKey) != CommResults.Ok)
                    {
                        return ProcessorResult.Failed(dev.DeviceId, "Set-featurepack command failed");
                    }
                }

                // The warranty key is sent only after the feature pack step has succeeded or been
                // skipped. A failed feature pack returns early, and no support year is set.
                if (warrantyPackKey != null)
                {
                    if (await _cmds.SetCBSupportYear(_totalCancToken, dev, warrantyPackKey) != CommResults.Ok)
                    {
                        return ProcessorResult.Failed(dev.DeviceId, "Set-support-year command failed");
                    }
                }

                return ProcessorResult.Succeded(dev.DeviceId);
            }
            catch (Exception ex)
            {
                // Exceptions are caught here already, so TransferFeaturePack receives a failed
                // result instead of an exception.
                _logger.LogError(ex, $"{nameof(TryTransferCBFeaturePack)}: Unexpected exception occurred when trying to activate featureback {featurePackKey} on device {dev.SerialNumber}");
                return ProcessorResult.Failed(dev.DeviceId, ex);
            }
        }



        /// <summary>
        /// Apply featurepack to provided PF device
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="featurePackKey"></param>
        /// <returns></returns>
        private async Task<ProcessorResult> TrySetPF1FeaturePack(Device dev, string featurePackKey)
        {
            try
            {
                // The key is sent as given, without the null check used on the CB path. Any result
                // other than CommResults.Ok counts as a failure.
                return await _cmds.SetPF1FeaturePacks(_totalCancToken, dev, featurePackKey) == CommResults.Ok ?
                                                                                     ProcessorResult.Succeded(dev.DeviceId) :
                                                                                     ProcessorResult.Failed(dev.DeviceId, "Set-featurepack command failed");

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"{nameof(TrySetPF1FeaturePack)}: Unexpected exception occurred when trying to activate support pack with key {featurePackKey} on device {dev.SerialNumber}");
                return ProcessorResult.Failed(dev.DeviceId, ex);
            }

        }


        #endregion
    }
}
