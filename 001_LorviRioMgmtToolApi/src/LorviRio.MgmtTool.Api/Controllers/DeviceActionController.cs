using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Controllers;

/// <summary>
/// Runs a user action of the web-app on devices. The result goes back as response and to the caller's hub connection (header "connection-id").
/// </summary>
[Authorize]
[Route("api/[controller]")]
[ApiExplorerSettings(IgnoreApi = true)]
public class DeviceActionController : MtBaseController
{
    private static readonly Dictionary<UserAction, Type> _payloadTypes = new()
    {
        { UserAction.PowerUp, typeof(PayloadBaseDto) },
        { UserAction.PowerDown, typeof(PayloadBaseDto) },
        { UserAction.Reboot, typeof(PayloadBaseDto) },
        { UserAction.RenameDevice, typeof(RenameDeviceActionPayloadDto) },
        { UserAction.WakeOnLan, typeof(WakeOnLanActionPayloadDto) },
        { UserAction.SetRegionSelection, typeof(SetRegionSelectionPayloadDto) },
        { UserAction.SetTenant, typeof(SetTenantActionPayloadDto) },
        { UserAction.AddTags, typeof(AddTagsActionPayloadDto) },
        { UserAction.TriggerTask, typeof(TriggerTaskActionPayloadDto) },
        { UserAction.TransferFeaturePackKey, typeof(TransferFeaturePackActionPayloadDto[]) },
        { UserAction.ReplaceDevice, typeof(ReplaceDeviceActionPayloadDto) },
        { UserAction.ReplaceDeviceRequest, typeof(ReplaceDeviceRequestActionPayloadDto) },
        { UserAction.BulkRegistration, typeof(BulkRegistrationActionPayloadDto) },
        { UserAction.UpdateFirmware, typeof(FirmwareActionPayloadDto[]) },
        { UserAction.UpdateFirmwareConnectedDevice, typeof(FirmwareActionPayloadDto[]) },
        { UserAction.DownloadLogfile, typeof(PayloadBaseDto) },
        { UserAction.GetWebUrl, typeof(PayloadBaseDto) },
        { UserAction.BackupSettings, typeof(PayloadBaseDto) },
        { UserAction.RestoreSettings, typeof(RestoreSettingsActionPayloadDto) },
        { UserAction.CreateSettingsTemplate, typeof(CreateSettingsTemplateActionPayloadDto) },
    };

    private readonly IActionDelegator _actionDelegator;

    public DeviceActionController(IActionDelegator actionDelegator, ILogger<DeviceActionController> logger) : base(logger)
    {
        _actionDelegator = actionDelegator;
    }

    [HttpPost("{userAction}"), ProducesResponseType(typeof(List<ProcessorResult>), 200)]
    public async Task<IActionResult> Run(UserAction userAction, [FromBody] JsonElement payload)
    {
        if (!_payloadTypes.TryGetValue(userAction, out var payloadType))
        {
            return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
        }

        var actionPayload = JsonConvert.DeserializeObject(payload.GetRawText(), payloadType);
        var results = await _actionDelegator.Run(userAction, new UserActionContext(HttpContext, actionPayload));
        if (results == null)
        {
            // devices offline or busy, the caller's hub connection got the reason
            return Conflict(CreateApiResponse(ApiResponseCode.ActionFailed));
        }
        return Ok(results);
    }
}
