/*
 * Serves the HTTP endpoints for settings templates and device settings: reading, updating,
 * deleting, importing and exporting templates, listing and deleting per-device backup files, and
 * reading settings groups from a live device or from a stored template. Deleting a template first
 * scans the JSON payloads of scheduled upload tasks, and any template one of them references is
 * refused. Removals are persisted only by the unit of work's SaveChanges, which runs after every
 * check has passed. Uploads are gated on free disk space on the drive that holds the configured
 * local directory, checked before the import service reads the stream. Most failures are caught,
 * logged and returned as an ApiResponse carrying a code, usually with status 400 and with 404 for
 * missing records.
 */
using System.Web;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Exceptions;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models.Meta;
using LorviRio.MgmtTool.Api.Services.Settings.Exceptions;
using LorviRio.MgmtTool.Api.Services.TaskScheduler.Payload;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Configuration;
using DeviceSetting = LorviRio.MgmtTool.Dal.Models.DeviceSetting;
using Path = System.IO.Path;

namespace LorviRio.MgmtTool.Api.Controllers;

/// <summary>
/// Routes resolve under api/Settings. Authorize requires an authenticated caller for every action,
/// and IgnoreApi keeps the endpoints out of generated API descriptions.
/// </summary>
[Route("api/[controller]")]
[Authorize]
[ApiExplorerSettings(IgnoreApi = true)]
public class SettingsController : MtBaseController
{
    private readonly ISettingsFileService _settingsFileService;
    private readonly IDeviceSettingsService _deviceSettingsService;
    private readonly ISettingsPersistenceService _persistenceService;
    private readonly IMapper _mapper;
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Copied from the options once at construction. Its LocalDirectory decides which drive root
    /// the upload space check looks at.
    /// </summary>
    private readonly SettingsManagementConfig _config;
    private readonly IDeviceService _deviceService;

    public SettingsController(ILogger<SettingsController> logger, ISettingsFileService settingsFileService,
        IDeviceSettingsService deviceSettingsService, ISettingsPersistenceService persistenceService, IMapper mapper,
        IUnitOfWork unitOfWork, IOptions<SettingsManagementConfig> options, IDeviceService deviceService) : base(logger)
    {
        _settingsFileService = settingsFileService;
        _deviceSettingsService = deviceSettingsService;
        _persistenceService = persistenceService;
        _mapper = mapper;
        _unitOfWork = unitOfWork;
        _config = options.Value;
        _deviceService = deviceService;
    }

    /// <summary>
    /// Looks the entity up by primary key and maps it to a single DTO. A null lookup gives 404
    /// TemplateNotFound, and any exception from the lookup or the mapping gives 400
    /// UnexpectedError.
    /// </summary>
    [HttpGet("{id}")]
    [ProducesResponseType(typeof(ICollection<SettingsTemplateDto>), 200)]
    public IActionResult GetSettingsTemplateById(long id)
    {
        try
        {
            var repo = _unitOfWork.GetRepository<SettingsTemplate>();
            var template = repo.GetById(id);
            if (template == null)
            {
                _logger.LogError($"Template <{id}> not found.");
                return NotFound(CreateApiResponse(ApiResponseCode.TemplateNotFound));
            }

            return Ok(_mapper.Map<SettingsTemplateDto>(template));
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Error reading Template <{id}> .");
            return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
        }
    }

    [HttpDelete("{id}")]
    [ProducesResponseType(200)]
    public IActionResult DeleteSettingsTemplate(long id)
    {
        try
        {
            // The usage check runs before the delete, so a template that a scheduled task still
            // references is never handed to the repository.
            if (!CanDeleteSettingsTemplate(id))
            {
                return BadRequest(CreateApiResponse(ApiResponseCode.TemplateUsedInScheduledTask));
            }

            DeleteTemplate(id);
            // The removal is persisted by this SaveChanges call on the unit of work, after the
            // repository delete.
            _unitOfWork.SaveChanges();

            return Ok();
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Error deleting Template <{id}>.");
            // On this endpoint a failure is reported as 404 with UnexpectedError, while the other
            // endpoints report it as 400.
            return NotFound(CreateApiResponse(ApiResponseCode.UnexpectedError));
        }
    }

    private void DeleteTemplate(long id)
    {
        var repo = _unitOfWork.GetRepository<SettingsTemplate>();
        _logger.LogDebug($"Delete template <{id} ...");
        repo.Delete(id);
    }

    /// <summary>
    /// Loads every scheduled task whose action is UploadSettingsTemplate, deserializes each JSON
    /// payload and compares its SettingsTemplateId with id. The first match logs the task and
    /// returns false. With no match, or no such tasks at all, it returns true. A deserialization
    /// exception propagates to the calling endpoint, which turns it into an error response.
    /// </summary>
    private bool CanDeleteSettingsTemplate(long id)
    {
        var repo = _unitOfWork.GetRepository<ScheduledTask>();
        var tasks = repo.Where(x => x.Action == Dal.Enums.TaskAction.UploadSettingsTemplate);
        foreach (var task in tasks)
        {
            var payload = JsonConvert.DeserializeObject<UploadSettingsTemplatePayload>(task!.Payload);
            if (payload.SettingsTemplateId == id)
            {
                _logger.LogInformation("Template <{templateId}> is in use of ScheduledTask <{taskId}>", id, task.Id);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Ids come from a repeated query key, for example ?id=3&amp;id=7. Each id is checked and then
    /// deleted in turn. If 7 is in use, the method returns before SaveChanges, so this request
    /// never commits the deletion of 3.
    /// </summary>
    [HttpDelete("bulk")]
    [ProducesResponseType(200)]
    public IActionResult DeleteSettingsTemplates([FromQuery(Name = "id")] long[]? ids)
    {
        // A null array is rejected. An empty array passes, deletes nothing and still calls
        // SaveChanges.
        if (ids == null)
        {
            _logger.LogError($"No template ids given to delete");
            return BadRequest(CreateApiResponse(ApiResponseCode.TemplateNotFound));
        }

        // Tracks the id being processed so the error log can name where the loop stopped. A value
        // of -1 means the failure came before the first id.
        long id = -1;

        try
        {
            foreach (var templateId in ids)
            {
                id = templateId;
                if (!CanDeleteSettingsTemplate(templateId))
                {
                    return BadRequest(CreateApiResponse(ApiResponseCode.TemplateUsedInScheduledTask));
                }

                DeleteTemplate(templateId);
            }

            _unitOfWork.SaveChanges();
            return Ok();
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Error deleting <{ids!.Length}> templates. Last ID: <{id}> of <{string.Join(',', ids)}>");
            return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
        }
    }
    
    [HttpPost("upload")]
    [ProducesResponseType(typeof(SettingsTemplateDto), 200)]
    public IActionResult UploadSettingsFile([FromForm] SettingsTemplateUploadDto dto)
    {
        var length = dto.File.Length;
        // Only the root of the configured directory is used, for example "C:\\data\\backups" gives
        // "C:\\" and a Unix path gives "/".
        var rootOfBackup = Path.GetPathRoot(_config.LocalDirectory);
        SettingsTemplate? template = null;

        // The check uses the uploaded file's declared length, before any of the stream is read.
        if (!HasEnoughDiskSpace(length, null, rootOfBackup))
        {
            _logger.LogWarning($"Not enough disc space to store uploaded file <{dto.File.FileName}> -> <{rootOfBackup}>");
            return BadRequest(CreateApiResponse(ApiResponseCode.DiskFullError));
        }

        try
        {
            _logger.LogDebug($"Import settings template, fileName={dto.File.Name}, length={dto.File.Length}");
            // The template stays null when Import throws.
            template = _deviceSettingsService.Import(dto.File.OpenReadStream());
        }
        catch (SettingsTemplateAlreadyExistsException e)
        {
            _logger.LogWarning($"Cannot import settings - template {dto?.File?.FileName}, Template with name {e.TemplateName} already exists");
            return BadRequest(CreateApiResponse(ApiResponseCode.TemplateAlreadyExists));
        }
        catch (SettingsParseException e)
        {
            _logger.LogWarning($"Invalid template file <{dto?.File?.FileName}>: {e.Message}/{e.InnerException?.Message}");
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Cannot import settings-template " + dto?.File?.FileName);
        }

        // A parse error or an unexpected exception falls through to here with a null template and
        // becomes 400 InvalidSettingsTemplateFile. An existing name has already returned
        // TemplateAlreadyExists above.
        if (template != null)
        {
            return Ok(_mapper.Map<SettingsTemplateDto>(template));
        }

        return BadRequest(CreateApiResponse(ApiResponseCode.InvalidSettingsTemplateFile));
    }
    
    [HttpGet("export/{templateId}")]
    public IActionResult ExportSettingsTemplates(int templateId)
    {
        _logger.LogDebug($"Export settings template with id={templateId}");
        try
        {
            var template = _persistenceService.Get(templateId);
            var stream = _deviceSettingsService.Export(template);
            // Rewinds the stream so File sends it from the start, not from wherever Export left
            // the position.
            stream.Position = 0;
            
            // The name is URL-path-encoded, so spaces become %20, and then joined to the creation
            // time with an underscore. Because "hh" is the 12-hour clock, 14:05:09 is written as
            // "02-05-09".
            var fileName = HttpUtility.UrlPathEncode(template.Name) + "_" + template.CreatedAt.ToString("yyyy-MM-dd_hh-mm-ss") + ".tar";
            return File(stream, "application/x-tar", fileName);
        }
        catch (FileNotFoundException e)
        {
            _logger.LogError(e, $"Cannot find templateFile for template={templateId}");
            return NotFound(CreateApiResponse(ApiResponseCode.TemplateNotFound));
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Unexptected error exporting template with id={templateId}");
            return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
        }
    }


    [HttpPut("{id}")]
    [ProducesResponseType(200)]
    public ActionResult<SettingsTemplateDto> UpdateSettingsTemplate(long id,
        [FromBody] SettingsTemplateDto template)
    {
        try
        {
            var repo = _unitOfWork.GetRepository<SettingsTemplate>();
            var dbTemplate = repo.GetById(id);
            if (dbTemplate == null)
            {
                _logger.LogError($"Template <{id}> not found. Cannot update.");
                return NotFound(CreateApiResponse(ApiResponseCode.TemplateNotFound));
            }

            // Copies the incoming DTO's values onto the loaded entity, and the result is then
            // passed to Update under the same id.
            var newModel = _mapper.Map(template, dbTemplate);
            repo.Update(newModel, id);
            _unitOfWork.SaveChanges();

            // The response body echoes the request DTO, not a re-read of the saved entity.
            return Ok(template);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Error upadting Template <{id}>");
            return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
        }
    }

    /// <summary>
    /// Has no try/catch, so an exception from the file service or the mapper reaches the
    /// framework's own handling.
    /// </summary>
    [HttpGet("backups/{deviceId}")]
    [ProducesResponseType(typeof(ICollection<SettingsFileDto>), 200)]
    public IActionResult GetBackups(string deviceId)
    {
        var backups = _settingsFileService.GetBackups(deviceId);
        return Ok(_mapper.Map<SettingsFileDto[]>(backups));
    }

    /// <summary>
    /// The backup file is identified by device id, firmware version and creation timestamp. The
    /// service's boolean result becomes an empty 200 or an empty 400.
    /// </summary>
    [HttpDelete("backup")]
    [ProducesResponseType(typeof(bool), 200)]
    public IActionResult DeleteBackup([FromQuery] string deviceId, [FromQuery] string fwVersion, [FromQuery] DateTime created)
    {
        var response = _settingsFileService.DeleteFile(deviceId, fwVersion, created);
        return response ? Ok() : BadRequest();
    }

    /// <summary>
    /// Loads the device with all properties, because the branch below depends on IsPF4OrPF5 and
    /// SetExpanded needs DeviceType.
    /// </summary>
    [HttpGet("groups/{deviceId}")]
    [ProducesResponseType(typeof(ICollection<DeviceSettingsGroupDto>), 200)]
    public async Task<IActionResult> GetSettingsGroups(string deviceId)
    {
        try
        {
            var device = _deviceService.Get(deviceId, DeviceReadOptions.AllProperties);
            if (device == null)
            {
                return NotFound(CreateApiResponse(ApiResponseCode.DeviceNotExists));
            }

            DeviceSettingsGroupDto? result = null;
            // PF4 and PF5 devices use the descriptive groups, mapped explicitly from
            // SettingsGroup. Every other device uses the plain groups call and the mapper's
            // inferred source type.
            if (device.IsPF4OrPF5)
            {
                var fromDevice = await _deviceSettingsService.GetDescriptiveSettingsGroups(device);
                result = _mapper.Map<SettingsGroup, DeviceSettingsGroupDto>(fromDevice);
            }
            else
            {
                var fromDevice = await _deviceSettingsService.GetSettingsGroups(device);
                result = _mapper.Map<DeviceSettingsGroupDto>(fromDevice);
            }
            // Runs on the mapped DTO for both branches, keyed by the device type.
            _deviceSettingsService.SetExpanded(result, device.DeviceType);
            return Ok(result);
        }
        catch (RallaRenCommunicationException e)
        {
            _logger.LogError(e, "Error in communication with device <" + deviceId + ">");
            return BadRequest(CreateApiResponse(ApiResponseCode.ConnectionFailed));
        }
        catch (UnknownDeviceException e)
        {
            _logger.LogError(e, "Unkown device <" + deviceId + ">");
            return BadRequest(CreateApiResponse(ApiResponseCode.DeviceModelUnknown));
        }
        catch (SettingsParseException e)
        {
            _logger.LogError(e, "Cannot parse settings of device <" + deviceId + ">");
            return BadRequest(CreateApiResponse(ApiResponseCode.SettingsParsingFailed));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Unexpected error getting settingsGroups for device <" + deviceId + ">");
            return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
        }
    }

    /// <summary>
    /// Reads the raw stored template and returns the extracted groups as they are, without
    /// AutoMapper.
    /// </summary>
    [HttpGet("template-groups/{templateId}")]
    public ActionResult<DeviceSettingsGroupDto?> GetSettingsTemplateGroups(int templateId)
    {
        try
        {
            var template = _persistenceService.GetRawTemplate(templateId);
            var result = _deviceSettingsService.GetSettingsGroupsFromTemplate(template);
            return Ok(result);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Error extracting settings-groups from template <{templateId}>");
            return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
        }
    }

    [HttpGet("templates")]
    [ProducesResponseType(typeof(ICollection<SettingsTemplateDto>), 200)]
    public IActionResult GetAllSettingsTemplates()
    {
        var result = _persistenceService.GetAll();
        return Ok(_mapper.Map<SettingsTemplateDto[]>(result));
    }

    [HttpGet("device-templates")]
    [ProducesResponseType(typeof(ICollection<SettingsTemplateDto>), 200)]
    public ActionResult<SettingsTemplateDto[]> GetSettingsTemplates(List<string> ids)
    {
        // A missing or empty id list gives 400 with a plain string body, not an ApiResponse code.
        if (ids == null || !ids.Any())
        {
            return BadRequest("No deviceIds provided");
        }

        try
        {
            var result = _persistenceService.GetTemplatesForDevices(ids);
            return Ok(_mapper.Map<SettingsTemplateDto[]>(result));
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Cannot get templates for devices " + string.Join(',', ids ?? new List<string>()));
            return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
        }
    }

    /// <summary>
    /// Returns true when no template has the given name, meaning the name is free. An existing name
    /// returns false.
    /// </summary>
    [HttpPost("templates/validate")]
    [ProducesResponseType(typeof(bool), 200)]
    public IActionResult ValidateSettingsTemplateName([FromBody]SettingsTemplateDto template)
    {
        var exists = _persistenceService.GetByName(template.Name);
        return Ok(exists == null);
    }
}
