/*
 * Serves an authorized REST API for device registrations, which pair a serial number and MAC
 * address with an access permission and a tenant. Reads load registrations through the
 * unit-of-work repository and add tenant data from device metadata and the device cache. Create
 * and Update save the registration and its metadata in one SaveChangesAsync call, then pass the
 * result to the registration manager. An update that allows access can start onboarding for the
 * device. Deletes and spreadsheet imports are handed to the registration manager.
 */
using System.Net.Mime;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.DeviceHub.Onboarding;
using LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Shared.Interfaces;
using LorviRio.MgmtTool.Shared.Const;

namespace LorviRio.MgmtTool.Api.Controllers;

/// <summary>
/// Every action requires an authenticated user, and the controller is left out of generated API
/// descriptions.
/// </summary>
[Route("api/[controller]"), Authorize]
[ApiExplorerSettings(IgnoreApi = true)]
public class DeviceRegistrationController : MtBaseController
{
    /// <summary>
    /// Create and Update rely on a single _unitOfWork.SaveChangesAsync call made after both the
    /// repository and _deviceMetaService have applied their changes.
    /// </summary>
    private readonly IMapper _mapper;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IDeviceRegistrationManager _deviceRegistrationManager;
    private readonly IDeviceService _deviceService;
    private readonly IWebSocketConnectionManager _connectionManager;
    private readonly IOnboardingService _onboardingService;
    private readonly ITenantService _tenantService;
    private readonly ITenantDataService _tenantDataService;
    private readonly IDeviceMetaService _deviceMetaService;

    public DeviceRegistrationController(IMapper mapper, IUnitOfWork unitOfWork, IDeviceRegistrationManager deviceRegistrationManager
        , IDeviceService deviceService, IWebSocketConnectionManager connectionManager, IOnboardingService onboardingService, ILogger<DeviceRegistrationController> logger
        , ITenantService tenantService, ITenantDataService tenantDataService, IDeviceMetaService deviceMetaService) : base(logger)
    {
        _mapper = mapper;
        _unitOfWork = unitOfWork;
        _deviceRegistrationManager = deviceRegistrationManager;
        _deviceService = deviceService;
        _connectionManager = connectionManager;
        _onboardingService = onboardingService;
        _tenantService = tenantService;
        _tenantDataService = tenantDataService;
        _deviceMetaService = deviceMetaService;
    }

    /// <summary>
    /// Lists the registrations the caller may see, marking those whose device is already known to
    /// the device service as onboarded.
    /// </summary>
    [HttpGet]
    [ProducesResponseType(typeof(ICollection<DeviceRegistrationDto>), 200)]
    public async Task<IActionResult> Get()
    {
        var repo = _unitOfWork.GetRepository<DeviceRegistration>();
        // All registrations are loaded with tenant and tags, then filtered in memory. A row is
        // kept when tenant filtering is off, when the caller has organization management, or when
        // its metadata tenant is among VisibleTenantIds. For example, with filtering on and
        // visible tenants {3,7}, a registration of tenant 5 is dropped.
        var registrations = (await repo.GetAllAsync(true,
            // NOTE:    A real filter is not posssible as the child layers of TenantIds are not available at the moment
            //          therefore only a post table filter is possible
            r => r.Include(r => r.DeviceMeta).ThenInclude(dm => dm.Tenant)
                .Include(r => r.DeviceMeta).ThenInclude(dm => dm.DeviceMetaTags).ThenInclude(r => r.Tag))).ToList()
                .Where(dr => !_tenantService.ApplyTenantFilter || _tenantService.OrganizationManagement || _tenantService.VisibleTenantIds.Contains(dr.DeviceMeta.TenantId))
                .ToList();

        var registrationDtos = _mapper.Map<DeviceRegistrationDto[]>(registrations).ToList();
        // Fetches every device whose serial number matches one of the listed registrations, with
        // all properties, so each DTO can be checked against it below.
        var cachedDevices = _deviceService.GetUnfiltered(x => registrationDtos.Select(r => r.SerialNumber).Contains(x.SerialNumber), DeviceReadOptions.AllProperties);
        // Metadata is read by serial number so that tenant id and name come from the repository,
        // not from the mapped DTO.
        var deviceMetas = _deviceMetaService.GetDeviceMetasfromRepo(registrationDtos.Select(r => r.SerialNumber).ToList());
        registrationDtos.ForEach(r =>
        {
            Device? dev = cachedDevices.FirstOrDefault(d => d.SerialNumber == r.SerialNumber);
            DeviceMeta? dm = deviceMetas.FirstOrDefault(x => x.SerialNumber == r.SerialNumber);

            // Tenant fields are replaced and OnboardingCompleted is set only for registrations
            // that have a cached device. The others keep the values AutoMapper produced.
            if (dev != null)
            {
                // A device that has no metadata is reported under the unassigned tenant with an
                // empty tenant name.
                r.TenantId = dm?.TenantId ?? TenantConst.UNASSIGNED_TENANT_ID;
                r.TenantName = dm?.Tenant?.Name ?? string.Empty;
                r.OnboardingCompleted = true;
            }
        });

        return Ok(registrationDtos);
    }

    [HttpGet("{id}")]
    [ProducesResponseType(typeof(DeviceRegistrationDto), 200)]
    public async Task<IActionResult> Get(long id)
    {
        var repo = _unitOfWork.GetRepository<DeviceRegistration>();
        // Tags are loaded but the tenant is not, so only TenantId is filled in here and not
        // TenantName.
        var registration = await repo.GetByIdAsync(id, r =>
            r.Include(r => r.DeviceMeta).ThenInclude(dm => dm.DeviceMetaTags).ThenInclude(r => r.Tag));
        if (registration is null)
        {
            return NotFound();
        }

        var registrationDto = _mapper.Map<DeviceRegistrationDto>(registration);
        // A registration that has no metadata is reported under the unassigned tenant.
        registrationDto.TenantId = registration.DeviceMeta?.TenantId ?? TenantConst.UNASSIGNED_TENANT_ID;
        return Ok(registrationDto);
    }

    [HttpPost]
    [ProducesResponseType(201)]
    public async Task<IActionResult> Create([FromBody] DeviceRegistrationDto registration)
    {
        try
        {
            _logger.LogInformation("/S={serial} Create DeviceRegistration <{tenantId}/{accessPermission}>"
                , registration.SerialNumber, registration.TenantId, registration.AccessPermission);
            var repo = _unitOfWork.GetRepository<DeviceRegistration>();
            _ = _unitOfWork.GetRepository<Tenant>();
            // The MAC check lower-cases both sides, so "AA:BB" and "aa:bb" collide. It runs before
            // the serial check, so a request that duplicates both gets MacAddressAlreadyExists.
            var existingRegistrationMac = repo.Find(x => x.MacAddress.ToLower().Equals(registration.MacAddress.ToLower()));
            if (existingRegistrationMac is not null)
            {
                _logger.LogInformation("/S={serial} Create DeviceRegistration <{tenantId}/{accessPermission}> MacAddressAlreadyExists"
                , registration.SerialNumber, registration.TenantId, registration.AccessPermission);
                return BadRequest(CreateApiResponse(ApiResponseCode.MacAddressAlreadyExists));
            }

            // Serial numbers are compared with Equals without folding case.
            var existingRegistrationSerial = repo.Find(x => x.SerialNumber.Equals(registration.SerialNumber));
            if (existingRegistrationSerial is not null)
            {
                _logger.LogInformation("/S={serial} Create DeviceRegistration <{tenantId}/{accessPermission}> DeviceAlreadyExists"
                , registration.SerialNumber, registration.TenantId, registration.AccessPermission);
                return BadRequest(CreateApiResponse(ApiResponseCode.DeviceAlreadyExists));
            }

            var newRegistration = _mapper.Map<DeviceRegistration>(registration);
            // A registration created here is stored with its onboarding notification marked as
            // already sent.
            newRegistration.OnboardingNotificationSent = true;
            newRegistration = repo.Insert(newRegistration);

            // Null tags become an empty array so the spread on the next line has a collection to
            // copy.
            registration.Tags ??= Array.Empty<TagDto>();
            // Fetches or creates the metadata for the new serial with the requested tenant and
            // tags, before the shared save.
            _deviceMetaService.GetOrCreateMetaDatas([newRegistration.SerialNumber], registration.TenantId, [.. registration.Tags]);
            // Persists the registration and its metadata together.
            await _unitOfWork.SaveChangesAsync();

            // TenantId is read through newRegistration.DeviceMeta, so this step needs that
            // navigation to be set once the save has finished.
            await _deviceRegistrationManager.AddOrUpdateRegistrations( [new() {MacAddress = newRegistration.MacAddress, SerialNumber = newRegistration.SerialNumber,
                TenantId = newRegistration.DeviceMeta.TenantId,  AccessPermission = newRegistration.AccessPermission}]);
            // Returns 201 with a Location header pointing at Get(id) for the new row.
            return CreatedAtAction(nameof(Get), new { id = newRegistration.Id }, _mapper.Map<DeviceRegistrationDto>(newRegistration));
        }
        catch (Exception ex)
        {
            // Any failure, including one raised after the save, is reported as a generic server
            // problem.
            _logger.LogError(ex, "Error creating DeviceRegistrations");
            return InternalServerProblem();
        }
    }

    [HttpPut("{id}")]
    [ProducesResponseType(200)]
    public async Task<ActionResult<DeviceRegistrationDto>> Update(long id, [FromBody] DeviceRegistrationDto deviceRegistrationDto)
    {
        try
        {
            _logger.LogInformation("/S={serial} Update DeviceRegistration <{tenantId}/{accessPermission}>"
                , deviceRegistrationDto.SerialNumber, deviceRegistrationDto.TenantId, deviceRegistrationDto.AccessPermission);
            var repo = _unitOfWork.GetRepository<DeviceRegistration>();
            // The row being updated is excluded, so keeping the same MAC does not count as a
            // conflict. The comparison ignores case as in Create. Serial numbers are not checked
            // here.
            var existingRegistrationMac = await repo.FindAsync(x => x.Id != id && x.MacAddress.ToLower().Equals(deviceRegistrationDto.MacAddress.ToLower()));
            if (existingRegistrationMac is not null)
            {
                _logger.LogInformation("/S={serial} Update DeviceRegistration <{tenantId}/{accessPermission}> MacAddressAlreadyExists"
                , deviceRegistrationDto.SerialNumber, deviceRegistrationDto.TenantId, deviceRegistrationDto.AccessPermission);
                return BadRequest(CreateApiResponse(ApiResponseCode.MacAddressAlreadyExists));
            }

            var registration = await repo.FindAsync(r => r.Id == id, false, r => r.Include(r => r.DeviceMeta).ThenInclude(dm => dm.DeviceMetaTags).ThenInclude(r => r.Tag));
            // Copies the DTO values onto the loaded entity in place, which is then passed to
            // Update.
            _mapper.Map(deviceRegistrationDto, registration);
            var updatedRegistration = repo.Update(registration, id);

            // Tenant and tags are updated through the metadata service, which works by serial
            // number, so a changed serial applies to the new serial's metadata.
            _deviceMetaService.GetOrCreateMetaData(deviceRegistrationDto.SerialNumber, deviceRegistrationDto.TenantId, deviceRegistrationDto.Tags.ToList(), false);
            await _unitOfWork.SaveChangesAsync();

            // The manager is told about the change only after the database save has finished.
            await _deviceRegistrationManager.AddOrUpdateRegistrations([_mapper.Map<DeviceRegistrationInfo>(updatedRegistration)]);

            if (updatedRegistration is null)
            {
                return BadRequest();
            }
            // Onboarding starts only when access is now Allow and the connection manager reports
            // the device as able to be onboarded.
            if (updatedRegistration.AccessPermission == DeviceAccessPermission.Allow
                && _connectionManager.CanOnboardDevice(updatedRegistration.SerialNumber))
            {
                await _onboardingService.EnsureDeviceOnboarded(updatedRegistration.SerialNumber, updatedRegistration.MacAddress);
            }
            return Ok(_mapper.Map<DeviceRegistrationDto>(updatedRegistration));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error updating DeviceRegistrations <{id}>");
            return InternalServerProblem();
        }
    }

    [HttpDelete("{id}")]
    [ProducesResponseType(200)]
    public async Task<IActionResult> Delete(long id)
    {
        try
        {
            var repo = _unitOfWork.GetRepository<DeviceRegistration>();
            // An unknown id returns 400 rather than 404.
            var registration = await repo.FindAsync(r => r.Id == id);
            if (registration is null)
            {
                return BadRequest();
            }

            _logger.LogInformation("/S={serial} Delete DeviceRegistration <{accessPermission}>"
                , registration.SerialNumber, registration.AccessPermission);
            // Removal is handed to the registration manager. Its boolean result decides between
            // 200 and 400 with UnexpectedError.
            var success = await _deviceRegistrationManager.DeleteRegistrations([_mapper.Map<DeviceRegistrationInfo>(registration)]);
            if (success)
            {
                return Ok();
            }
            return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error deleting DeviceRegistrations <{id}>.");
            // Exceptions here are answered with 404 and UnexpectedError.
            return NotFound(CreateApiResponse(ApiResponseCode.UnexpectedError));
        }
    }


    /// <summary>
    /// Ids come from repeated query parameters, for example bulk?id=4&amp;id=9.
    /// </summary>
    [HttpDelete("bulk")]
    [ProducesResponseType(200)]
    public async Task<IActionResult> DeleteBulk([FromQuery(Name = "id")]long[] ids)
    {
        if(ids == null)
        {
            _logger.LogError("No registration ids given to delete");
            return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
        }

        try
        {
            var repo = _unitOfWork.GetRepository<DeviceRegistration>();
            // Ids with no matching row are skipped without notice. If none match, an empty set
            // goes to the manager, and its result decides the response.
            var registrations = await repo.FindAllAsync(r => ids.Contains(r.Id));

            _logger.LogInformation("Delete DeviceRegistrations: <{serials}>", string.Join(",", registrations.Select(x => $"{x.SerialNumber}/{x.AccessPermission}")));
            var success = await _deviceRegistrationManager.DeleteRegistrations(_mapper.Map<DeviceRegistrationInfo[]>(registrations));
            if (success)
            {
                return Ok();
            }
            return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
        }
        catch (Exception ex)
        {
            // The log lists every requested id, not only the ones that were found.
            _logger.LogError(ex, $"Error deleting <{ids.Length}> DeviceRegistrations. To delete: <{string.Join(',', ids)}>");
            return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
        }
    }

    [HttpPost("upload")]
    [ProducesResponseType(typeof(FWFileUploadResponseDto), 200)]

    public async Task<ActionResult<FileUploadResponseDto>> UploadRegistrationFile([FromForm]RegistrationFileUploadDto dto)
    {
        try
        {
            // A missing form, a missing file or a zero-length file is rejected as EmptyFile.
            if (dto?.File == null || dto.File.Length <= 0)
            {
                return BadRequest(CreateApiResponse(ApiResponseCode.EmptyFile));
            }

            // A supplied tenant id is refused when it is outside the caller's visible tenants, or
            // when the tenant data service reports that it does not exist.
            var tenantIdUnknown = dto.TenantId.HasValue && !_tenantService.VisibleTenantIds.Contains(dto.TenantId.Value);
            if (tenantIdUnknown || !await _tenantDataService.ExistsAsync(dto.TenantId.Value))
            {
                return BadRequest(CreateApiResponse(ApiResponseCode.TenantUnknown));
            }

            // Parsing and storing the spreadsheet rows is left to the registration manager, which
            // receives the whole upload DTO.
            await _deviceRegistrationManager.ImportExcelAsync(dto);

            // The response reports only the byte size of the accepted file.
            return Ok(new FileUploadResponseDto { FileSize = dto.File.Length });
        }
        catch (Exception ex)
        {
            // Failures are logged as warnings with the file name and size, and answered with 400
            // and UnexpectedError.
            _logger.LogWarning(ex, $"Failed to process uploaded mac adresses <{dto.File.FileName}/{dto.File.Length}bytes>");
            return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
        }
    }
}
