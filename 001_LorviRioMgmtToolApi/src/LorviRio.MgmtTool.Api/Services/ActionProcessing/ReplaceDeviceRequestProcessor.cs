/*
 * Sends a device-replacement request to an external service through IFpMgmtHttpClient, without
 * changing any device. The two devices are found by the serial numbers in the payload. Their
 * serials and MACs are combined with the contact details and an HTML-formatted error description
 * into a DeviceReplacementRequest. Results and the final Evaluate transition belong to the first
 * device from GetDevices, not to the source or target.
 */
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Interfaces.ActionProcessing;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;
using LorviRio.MgmtTool.Shared.RallaRen;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Shared.Configuration;
using System.Text.RegularExpressions;
using LorviRio.MgmtTool.Shared.FPMgmt.Model;
using LorviRio.MgmtTool.Shared.FPMgmt;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing
{
    public class ReplaceDeviceRequestProcessor(
    ILogger<ReplaceDeviceRequestProcessor> logger,
    IDeviceService deviceService,
    Commands cmds,
    IOptions<DeviceManagementConfig> options,
    IDeviceStateService deviceStateService,
    IFpMgmtHttpClient fpMgmtHttpclient) : ActionProcessorBase(logger, deviceService, cmds, options), IReplaceDeviceRequestProcessor
    {
        private readonly IDeviceStateService _deviceStateService = deviceStateService;
        private readonly IFpMgmtHttpClient _fpMgmtHttpclient = fpMgmtHttpclient;

        protected override async Task<List<ProcessorResult>> Start()
        {
            // Only the first device is used. This line is outside the try, so an empty list throws
            // before the finally is set up.
            var dev = GetDevices()[0];
            try
            {
                var result = new List<ProcessorResult>
                {
                    await RequestDeviceReplacement(dev)
                };
                return result;
            }
            catch (Exception e)
            {
                _logger.LogError(e, nameof(ReplaceDeviceRequestProcessor) + ": An exception occured while trying to send replace-device-mail");
                return new List<ProcessorResult>()
                {
                    ProcessorResult.Failed(dev.DeviceId, e)
                };
            }
            finally
            {
                _deviceStateService.RequestStateTransition(Trigger.Evaluate, dev);
            }
        }
        private async Task<ProcessorResult> RequestDeviceReplacement(LorviRio.MgmtTool.Dal.Models.Device dev)
        {
            try
            {
                var payload = GetPayload<ReplaceDeviceRequestActionPayloadDto>();

                // The text is HTML-encoded before the newlines are replaced, so the inserted <br>
                // tags stay markup while user text is escaped. The pattern matches CRLF, a lone CR
                // or a lone LF once each, so "a<b\r\nc" becomes "a&lt;b<br>c".
                string htmlErrorDescription = Regex.Replace(System.Net.WebUtility.HtmlEncode(payload.ErrorDescription), @"\r\n?|\n", "<br>");
                // C# concatenation treats a null part as empty, so a missing first name gives "
                // Doe".
                string customerName = payload.ContactFirstName + " " + payload.ContactLastName;

                var devSource = _deviceService.Get(payload.SerialNumberSource, DeviceReadOptions.AllProperties);
                if (devSource == null)
                {
                    _logger.LogWarning("Source-Device with serialnumber <" + payload.SerialNumberSource + "> not found for box-replacement");
                    return ProcessorResult.Failed(dev.DeviceId, "Source-device not found");
                }
                var devTarget = _deviceService.Get(payload.SerialNumberTarget, DeviceReadOptions.AllProperties);
                if (devTarget == null)
                {
                    _logger.LogWarning("Target-Device with serialnumber <" + payload.SerialNumberTarget + "> not found for box-replacement");
                    return ProcessorResult.Failed(dev.DeviceId, "Target-device not found");
                }

                // int.Parse throws on a non-numeric serial number. The catch below turns that into
                // a Failed result carrying the exception. RedirectUrl is the client-supplied
                // origin with "/home/devices" appended.
                var request = new DeviceReplacementRequest
                {
                    SerialNumberOld = int.Parse(devSource.SerialNumber),
                    MacAddressOld = devSource.Mac1,
                    SerialNumberNew = int.Parse(devTarget.SerialNumber),
                    MacAddressNew = devTarget.Mac1,
                    Reason = htmlErrorDescription,
                    CustomerName = customerName,
                    CustomerEmail = payload.ContactEmail,
                    CustomerPhone = payload.ContactPhone,
                    Company = payload.Company,
                    Country = payload.Country,
                    RedirectUrl = payload.RedirectOrigin + "/home/devices"
                };

                // A false result from the client is reported as a mail failure, while an exception
                // goes to the catch.
                var result = await _fpMgmtHttpclient.RequestDeviceReplacement(request);
                if (result)
                {
                    return ProcessorResult.Succeded(dev.DeviceId);
                }
                return ProcessorResult.Failed(dev.DeviceId, "Email could not be sent");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "RequestDeviceReplacement: Failed to request device-replacement for device <" + dev.SerialNumber + ">");
                return ProcessorResult.Failed(dev.DeviceId, e);
            }
        }
    }
}
