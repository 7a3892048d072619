/*
 * Handles license actions: re-checking the license, requesting a trial license from the FP
 * management client, transferring the license to another hardware id, and uploading a license JSON
 * file. Trial requests and transfers identify this machine through HardwareUtils.GetHardwareId,
 * and a null or empty id ends them with 500 UnexpectedError. Each change persists or removes the
 * license through ILicenseService and then calls ILicenseProvider.CheckLicense. For transfers and
 * uploads that call happens only after success, but for trial requests it happens whenever a
 * license came back.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Services.Licensing;
using LorviRio.MgmtTool.Shared.FPMgmt;
using ServiceLicense = LorviRio.MgmtTool.Shared.FPMgmt.Model.ServiceLicense;

namespace LorviRio.MgmtTool.Api.Controllers
{
    /// <summary>
    /// Every action here requires authorization, and the controller is hidden from API explorer
    /// output.
    /// </summary>
    [Route("api/[controller]")]
    [Authorize]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class LicenseController : MtBaseController
    {
        private readonly IFpMgmtHttpClient _fpMgmtClient;
        private readonly ILicenseService _licenseService;
        private readonly ILicenseProvider _licenseProvider;

        public LicenseController(IFpMgmtHttpClient fpMgmtClient, ILicenseService licenseService,
            ILicenseProvider licenseProvider,
            ILogger<LicenseController> logger) : base(logger)
        {
            _fpMgmtClient = fpMgmtClient;
            _licenseService = licenseService;
            _licenseProvider = licenseProvider;
        }

        [HttpPost("check")]
        [ProducesResponseType(200)]
        public IActionResult CheckLicenseInfo()
        {
            _licenseProvider.CheckLicense();
            return Ok();
        }

        [HttpPost("request-demo-license")]
        [ProducesResponseType(200)]
        public async Task<IActionResult> RequestDemoLicense([FromBody] DemoLicenseRequestDto request)
        {
            string hardwareId = LorviRio.MgmtTool.Shared.Helpers.HardwareUtils.GetHardwareId();
            if (string.IsNullOrEmpty(hardwareId))
            {
                _logger.LogWarning("Couldn't request demo license, as the hardware-id couldn't be determined");
                return StatusCode(StatusCodes.Status500InternalServerError,
                    CreateApiResponse(ApiResponseCode.UnexpectedError));
            }

            // The service type is fixed to AlarmManagement, and the request's license type enum is
            // sent as its integer value.
            ServiceLicense? license = await _fpMgmtClient.RequestServiceLicenseTrial(
                new MgmtTool.Shared.FPMgmt.Model.ServiceLicenseRequest
                {
                    ContactName = request.Name,
                    ContactEmail = request.Email,
                    CompanyName = request.CompanyName,
                    HardwareId = hardwareId,
                    ServiceType = MgmtTool.Shared.FPMgmt.Model.ServiceType.AlarmManagement,
                    LicenseType = (int)request.LicenseType
                });

            // A null license still answers 200 with false. Otherwise the persist result is
            // returned, and CheckLicense runs even when that result is false.
            if (license != null)
            {
                var licenseIsRenewed = await _licenseService.PersistLicenseInfo(license);
                _licenseProvider.CheckLicense();
                return Ok(licenseIsRenewed);
            }
            else
            {
                return Ok(false);
            }
        }

        [HttpPost("transfer")]
        [ProducesResponseType(200)]
        public async Task<IActionResult> TransferLicense([FromBody] LicenseTransferRequestDto request)
        {
            string hardwareId = LorviRio.MgmtTool.Shared.Helpers.HardwareUtils.GetHardwareId();
            if (string.IsNullOrEmpty(hardwareId))
            {
                _logger.LogWarning("Couldn't transfer the license, as the own hardware-id couldn't be determined");
                return StatusCode(StatusCodes.Status500InternalServerError, CreateApiResponse(ApiResponseCode.UnexpectedError));
            }

            // The source is this machine's id and the target comes from the request body.
            var success = await _fpMgmtClient.TransferLicense(new MgmtTool.Shared.FPMgmt.Model.ServiceLicenseTransferRequest
            {
                SourceHardwareId = hardwareId,
                TargetHardwareId = request.TargetHardwareId
            });

            if (success)
            {
                // The local license is removed only after the remote transfer reports success. A
                // failed transfer keeps it and returns false.
                await _licenseService.RemoveLicenseFromDB();
                _licenseProvider.CheckLicense();
            }

            return Ok(success);
        }

        [HttpPost("upload")]
        [Consumes("multipart/form-data")]
        public async Task<IActionResult> UploadLicense([FromForm] IFormFile file)
        {
            // A null or zero-length file is rejected with a plain string body rather than an
            // ApiResponse.
            if (file == null || file.Length == 0)
            {
                return BadRequest("File is empty or missing.");
            }

            string jsonContent;
            using (var reader = new StreamReader(file.OpenReadStream()))
            {
                // The whole file is read into memory as text before parsing.
                jsonContent = await reader.ReadToEndAsync();
            }

            ServiceLicense? license;
            try
            {
                // A JSON document that is literally null deserializes to null and is rejected
                // below. Newtonsoft parse errors derive from JsonException and are caught.
                license = JsonConvert.DeserializeObject<ServiceLicense>(jsonContent);
                if (license == null)
                {
                    return BadRequest("Invalid JSON content.");
                }
            }
            catch (JsonException ex)
            {
                return BadRequest($"Invalid JSON format: {ex.Message}");
            }

            // Persist the license using the existing logic

            var success = await _licenseService.PersistLicenseInfo(license);

            // Success returns the uploaded size, while a false persist result gives ActionFailed
            // without calling CheckLicense.
            if (success)
            {
                _licenseProvider.CheckLicense();
                return Ok(new FileUploadResponseDto
                {
                    FileSize = file.Length
                });
            }

            return BadRequest(CreateApiResponse(ApiResponseCode.ActionFailed));
        }
    }
}
