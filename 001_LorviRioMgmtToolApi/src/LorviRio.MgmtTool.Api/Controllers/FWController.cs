/*
 * Serves firmware files over HTTP: authorized listing, lookup, single and bulk deletion and
 * upload, plus two anonymous download routes that devices call by type or model and version. Every
 * action goes through IFWFileService. Models are mapped to DTOs with AutoMapper, and raucb files
 * also get compatible device type names and a full description. An upload first passes a
 * free-space check on both the temp and configured target roots, is then streamed to a temp file,
 * and is finally handed to the service. If the stated compatibility, group or type doesn't match,
 * the newly added file is removed again. Failures become ApiResponseCode values wrapped by
 * CreateApiResponse.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Extensions;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Controllers;

/// <summary>
/// Authorization is required on every action except the two download routes marked AllowAnonymous,
/// and the controller is hidden from API explorer output.
/// </summary>
[Route("api/[controller]")]
[Authorize]
[ApiExplorerSettings(IgnoreApi = true)]
public class FWController : MtBaseController
{
    private readonly IFWFileService _fWFileService;
    private readonly IMapper _mapper;
    private readonly FirmwareManagementConfig _config;
    private readonly IFwDownloadReporter _fwDownloadReporter;

    public FWController(ILogger<FWController> logger, IFWFileService fWFileService, IMapper mapper,
        IOptions<FirmwareManagementConfig> configOptions, IFwDownloadReporter fwDownloadReporter) : base(logger)
    {
        _fWFileService = fWFileService;
        _mapper = mapper;
        // The options value is read once here, and its LocalDirectory is what the upload
        // disk-space check resolves to a drive root.
        _config = configOptions.Value;
        _fwDownloadReporter = fwDownloadReporter;
    }

    [HttpGet("{fileName}")]
    [ProducesResponseType(typeof(FWFileDto), 200)]
    public IActionResult GetById(string fileName)
    {
        var model = _fWFileService.GetByFileName(fileName);
        var dto = _mapper.Map<FWFileDto>(model);
        // This must run after Map because it writes into the DTO that Map just produced.
        SetRaucbInformation(model, dto);

        return Ok(dto);
    }

    [HttpGet("list")]
    [ProducesResponseType(typeof(ICollection<FWFileDto>), 200)]
    public IActionResult Get()
    {
        var allModels = _fWFileService.GetAll();

        var dtoList = new List<FWFileDto>();
        foreach (var model in allModels)
        {
            var dto = _mapper.Map<FWFileDto>(model);
            SetRaucbInformation(model, dto);
            dtoList.Add(dto);
        }

        return Ok(dtoList);
    }

    /// <summary>
    /// Non-raucb files keep the DTO exactly as mapped, while raucb files get the display name of
    /// each compatible device type and the model's FullDescription.
    /// </summary>
    private void SetRaucbInformation(Models.FWFile file, FWFileDto dto)
    {
        if (!file.IsRaucb)
        {
            return;
        }

        // set information from raucb file-names
        dto.DeviceTypes = _fWFileService.GetCompatibleDeviceTypes(file).Select(x => x.DisplayName).ToList();
        dto.Description = file.FullDescription;
    }

    [HttpDelete("{fileName}")]
    [ProducesResponseType(200)]
    public IActionResult Delete(string fileName)
    {
        _logger.LogInformation($"Delete fw-file <{fileName}");
        try
        {
            var removedFile = _fWFileService.RemoveByFileName(fileName);
            // A null result from the service means no file was removed, which is answered with 404
            // FWNotFound.
            if (removedFile != null)
            {
                return Ok();
            }

            _logger.LogError($"Delete: Cannot delete <{fileName}>");
            return NotFound(CreateApiResponse(ApiResponseCode.FWNotFound));
        }
        catch (IOException ex)
        {
            // An IOException is reported as the file being in use (400), while any other exception
            // gives 500 UnexpectedError.
            _logger.LogWarning(ex, "Cannot delete '{fileName}' due to IOException", fileName);
            return BadRequest(CreateApiResponse(ApiResponseCode.FWCurrentlyInUse));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Cannot delete '{fileName}'", fileName);
            return StatusCode(StatusCodes.Status500InternalServerError,
                CreateApiResponse(ApiResponseCode.UnexpectedError));
        }
    }

    [HttpDelete("bulk")]
    [ProducesResponseType(200)]
    public IActionResult DeleteBulk([FromQuery(Name = "file")] string[] fileNames)
    {
        // The names come from the repeated "file" query key, e.g. ?file=a&file=b gives two
        // entries.
        _logger.LogInformation($"Delete {fileNames.Length} fw-files <{string.Join(",", fileNames)}>");
        var removedFiles = 0;
        var missedFiles = new List<string>();
        foreach (var fileName in fileNames)
        {
            try
            {
                var removedFile = _fWFileService.RemoveByFileName(fileName);
                if (removedFile != null)
                {
                    removedFiles++;
                }
                else
                {
                    missedFiles.Add(fileName);
                }
            }
            catch (IOException ex)
            {
                // Files that throw are only logged: they don't count as removed and are not added
                // to missedFiles.
                _logger.LogWarning(ex, "Cannot delete '{fileName}' due to IOException", fileName);
                continue;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Cannot delete '{fileName}'", fileName);
                continue;
            }
        }

        // With three names where two are removed and "c" returns null, 2 < 3 gives 400 FWNotFound
        // carrying ["c"]. An empty array gives 0 < 0, which is false, so the response is 200.
        if (removedFiles < fileNames.Length)
        {
            _logger.LogInformation(
                $"Following Firmware-Files could not be removed: <{string.Join(",", missedFiles)}>");
            return BadRequest(CreateApiResponse(ApiResponseCode.FWNotFound, missedFiles.ToArray()));
        }

        return Ok();
    }

    [AllowAnonymous]
    [HttpGet("download/{fwType}/{fwVersion}.wgz")]
    public IActionResult Download(int fwType, string fwVersion)
    {
        try
        {
            _logger.LogDebug("Downloading fw-file <{fwType}/{version}> ...", fwType, fwVersion);
            // The version match ignores case, entries with an empty Path are skipped, and the
            // first match wins.
            var fwFile = _fWFileService.GetVersions(fwType)
                .FirstOrDefault(x => x.Version.Equals(fwVersion, StringComparison.InvariantCultureIgnoreCase) &&
                                     !string.IsNullOrEmpty(x.Path));

            if (fwFile == null)
            {
                return NotFound(CreateApiResponse(ApiResponseCode.FWNotFound));
            }

            // There is no existence check on disk here, so a missing file throws and becomes 400
            // UnexpectedError. The stream is passed to the file result, which disposes it after
            // writing.
            var fileStream = System.IO.File.OpenRead(fwFile.FullPath);
            return File(fileStream, "application/octet-stream", fwFile.FileName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Cannot download fw file for fwType/version <{fwType}/{fwVersion}> ");
            return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
        }
    }

    [AllowAnonymous]
    [HttpGet("download/{model}/{fwVersion}.raucb")]
    public IActionResult DownloadRaucb(string model, string fwVersion, [FromQuery] int iSerialNumber)
    {
        var queryString = Request.QueryString.ToString();
        // The serial is taken from the raw query string rather than from the bound parameter, and
        // the key match ignores case. For example "?serialNumber=A12&x=1" splits into
        // "serialNumber=A12" and "x=1", giving "A12". A value that contains '=' splits into more
        // than two parts and is dropped.
        var serialNr = queryString.Split(new[] { '&', '?', '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(x => x.StartsWith("serialNumber=", StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Split('='))
            .Where(parts => parts.Length == 2)
            .Select(parts => parts[1])
            .FirstOrDefault();

        if (string.IsNullOrEmpty(serialNr))
        {
            _logger.LogWarning("No serialNumber in query '{QueryString}' available -> 400", queryString);
            // This returns a ProblemDetails body rather than the ApiResponse used elsewhere.
            return Problem("Expected query parameter 'serialNumber' is not found.", statusCode: 400,
                title: "Missing serialNumber");
        }

        try
        {
            // Lookup here is by model string, whereas the .wgz route looks up by integer type.
            var allModels = _fWFileService.GetVersions(model);
            var fwFile = allModels.FirstOrDefault(x =>
                x.Version.Equals(fwVersion, StringComparison.InvariantCultureIgnoreCase) &&
                !string.IsNullOrEmpty(x.Path));

            // The existence check turns a stale entry into 404 instead of an exception from
            // OpenRead.
            if (fwFile == null ||
                !System.IO.File.Exists(fwFile.FullPath))
            {
                _logger.LogWarning("/S={serial} Downloading fw-file <{model}/{version}> (raucb) failed, file {filePath} not found!",
                    serialNr, model, fwVersion, fwFile?.FullPath);
                return NotFound(CreateApiResponse(ApiResponseCode.FWNotFound));
            }

            var httpRange = Request.GetRange();
            if (httpRange is not null)
            {
                // Only ranged requests reach the reporter, which gets the serial, the file and the
                // range bounds. Whole-file downloads are only logged.
                _fwDownloadReporter.ReportDownload(serialNr, fwFile, httpRange.Start, httpRange.End);
            }
            else
            {
                _logger.LogWarning("/S={serial} Downloading fw-file <{model}/{version}> (raucb) as a whole. Range is empty.",
                    serialNr, model, fwVersion);
            }
            var fileStream = System.IO.File.OpenRead(fwFile.FullPath);
            // Range processing is enabled, so ASP.NET Core can answer Range requests with partial
            // content.
            return File(fileStream, "application/octet-stream", fwFile.FileName, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "/S={serial} Downloading fw-file <{model}/{version}> (raucb) with error",
                serialNr, model, fwVersion);
            return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
        }
    }

    [HttpPost("upload")]
    [ProducesResponseType(typeof(FWFileUploadResponseDto), 200)]
    public async Task<IActionResult> UploadFwFile([FromForm] FWFileUploadDto dto)
    {
        if (dto.File == null)
        {
            _logger.LogWarning("Failed to process fw-file upload request. (Maybe the request was cancel on clientside)");
            // A null File yields ActionFailed before any temp file is created.
            return BadRequest(CreateApiResponse(ApiResponseCode.ActionFailed));
        }

        var size = dto.File.Length;
        // Path.GetTempFileName creates an empty file on disk and returns its path.
        var tmpFileName = Path.GetTempFileName();

        // Check if enough space is available int target locations
        var tmpRoot = Path.GetPathRoot(tmpFileName);
        var targetRoot = Path.GetPathRoot(_config.LocalDirectory);
        // Both roots are checked because the upload is written to the temp location first and then
        // placed under LocalDirectory.
        if (!HasEnoughDiskSpace(size, tmpRoot, targetRoot))
        {
            _logger.LogWarning($"Not enough disc space to store uploaded file <{dto.File.FileName}> -> <{tmpFileName}>");
            return BadRequest(CreateApiResponse(ApiResponseCode.DiskFullError));
        }

        try
        {
            // 1. copy to temp
            _logger.LogDebug($"Copy to temp <{tmpFileName}> ...");

            // The await using is scoped to this try block, so the temp file is closed before the
            // service reads it below.
            await using var stream = new FileStream(tmpFileName, FileMode.Create);
            await dto.File.CopyToAsync(stream);
        }
        catch (Exception ex)
        {
            // A disk-full failure during the copy maps to DiskFullError, and any other failure to
            // UnexpectedError.
            if (ex.IsDiskFullException())
            {
                _logger.LogWarning(ex,
                    $"Disk full - Failed to save uploaded fw-file to temp location <{dto.File.FileName}> -> <{tmpFileName}>");
                return BadRequest(CreateApiResponse(ApiResponseCode.DiskFullError));
            }

            _logger.LogWarning(ex,
                $"Failed to save uploaded fw-file to temp location <{dto.File.FileName}> -> <{tmpFileName}>");
            return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
        }

        var response = new FWFileUploadResponseDto();
        try
        {
            // a file stored before this upload stays stored when the upload is refused
            var storedFileNames = _fWFileService.GetAll().Select(f => f.FileName).ToList();
            // 2. move to target
            var model = _fWFileService.AddNewFWFile(tmpFileName, dto.File.FileName);
            response.Version = model.Version;
            // This is true only when the service marks the added version as the current one.
            response.CurrentVersion = model.VersionActuality == VersionActuality.CurrentVersion;
            response.FileSize = size;

            // RAUC check
            if (model.IsRaucb)
            {
                // An empty Compatibility skips the check. Otherwise it must appear in
                // model.Models: "X" against ["Y","Z"] is refused.
                if (!string.IsNullOrEmpty(dto.Compatibility) && !model.Models.Contains(dto.Compatibility))
                {
                    if (!storedFileNames.Contains(model.FileName))
                        _fWFileService.RemoveByFileName(model.FileName);
                    return BadRequest(CreateApiResponse(ApiResponseCode.FWGroupDoesNotMatch));
                }

                return Ok(response);
            }

            // legacy check
            if (dto.FWGroup != null && dto.FWGroup != model.FWGroup)
            {
                if (!storedFileNames.Contains(model.FileName))
                    _fWFileService.RemoveByFileName(model.FileName);
                return BadRequest(CreateApiResponse(ApiResponseCode.FWGroupDoesNotMatch));
            }

            if (dto.FWType != null && dto.FWType != model.FWType)
            {
                if (!storedFileNames.Contains(model.FileName))
                    _fWFileService.RemoveByFileName(model.FileName);
                return BadRequest(CreateApiResponse(ApiResponseCode.FWGroupDoesNotMatch));
            }

            return Ok(response);
        }
        catch (FileFormatException ex)
        {
            // A format error from the service maps to InvalidFirmwareFile.
            _logger.LogWarning($"The uploaded file <{dto.File.FileName}> is not a valid FW file: {ex.Message}");
            return BadRequest(CreateApiResponse(ApiResponseCode.InvalidFirmwareFile));
        }
        catch (IOException ex)
        {
            if (ex.IsDiskFullException())
            {
                _logger.LogWarning(ex,
                    $"Disk full - Failed to move uploaded fw-file to target location <{dto.File.FileName}> -> <{tmpFileName}>");
                return BadRequest(CreateApiResponse(ApiResponseCode.DiskFullError));
            }

            // Any IOException that isn't disk-full is reported as an existing file being in use.
            _logger.LogError(ex, "An Existing FW file is currently in use");
            return BadRequest(CreateApiResponse(ApiResponseCode.FWCurrentlyInUse));
        }
        catch (Exception ex)
        {
            // Any other failure is reported as an invalid firmware file, not as an unexpected
            // error.
            _logger.LogWarning(ex,
                $"Can not process uploaded file <{dto.File.FileName}> -> <{tmpFileName}>");
            return BadRequest(CreateApiResponse(ApiResponseCode.InvalidFirmwareFile));
        }
    }
}
