/*
 * Serves the authenticated device-management REST endpoints: listing and fetching stored devices,
 * building a live view of a connected VZ device, creating devices by manual discovery, updating
 * address, password, tenant, tags, content and name, single and bulk deletion, CSV export,
 * admin-login checks and feature-pack queries. Reads go through _deviceService, device traffic
 * goes through _cmds and _rallaRenCommunicator with a timeout token built from
 * CommunicationTimeout, writes go through _unitOfWork, and most outcomes are recorded through
 * _eventLogger. Every password change passes through TrySetPassword, which verifies the password
 * on the device before encrypting and storing it. Tenant visibility is checked against
 * _tenantService before changes, and the management-hub connection manager exists and is called
 * only when UseManagementHub is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Exceptions;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Mappings.Csv;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.ActionProcessing;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Api.Services.DeviceHub.Onboarding;
using LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;
using LorviRio.MgmtTool.Api.Services.EventLogging;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Shared.Interfaces;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Const;
using LorviRio.MgmtTool.Shared.Interfaces;
using LorviRio.MgmtTool.Shared.RallaRen;
using RallaRen = LorviRio.MgmtTool.Api.Services.RallaRenCommunicator.RallaRen;

namespace LorviRio.MgmtTool.Api.Controllers
{
    /// <summary>
    /// Every action needs an authenticated user, the route resolves to api/Device by the
    /// [controller] token, and IgnoreApi keeps these actions out of generated API descriptions.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi=true)]
    public class DeviceController : MtBaseController
    {
        private readonly IDeviceService _deviceService;
        private readonly IMapper _mapper;
        private readonly IDeviceDiscovery _deviceDiscovery;
        private readonly ITenantService _tenantService;
        private readonly IRallaRenCommunicator _rallaRenCommunicator;
        /// <summary>
        /// Command set used by CreateConnctedVZ to read the model name and build number straight
        /// from a device.
        /// </summary>
        private readonly RallaRen.Commands _cmds;
        private readonly IDeviceTypeService _deviceTypeService;
        private readonly ICryptoService _cryptoService;
        
        private readonly IUnitOfWork _unitOfWork;
        /// <summary>
        /// Returns the provider that reads live data for a given hardware platform;
        /// CreateConnctedVZ picks it from the discovered device type's platform.
        /// </summary>
        private readonly Func<HardwarePlatform, IConnectedDeviceDataProvider> _connectedDeviceDataServiceResolver;
        /// <summary>
        /// Holds the value read once in the constructor, so option changes apply to controller
        /// instances created afterwards, not to this one.
        /// </summary>
        private readonly DeviceManagementConfig _deviceManagementConfig;
        private readonly DataExportConfig _dataExportConfig;
        private readonly IActionDelegator _actionDelegator;
        private readonly IFeaturePackService _featurePackService;
        /// <summary>
        /// Stays null unless UseManagementHub was set at construction, so each use below sits
        /// behind the same flag.
        /// </summary>
        private readonly IWebSocketConnectionManager _connectionManager;
        private readonly ILogfileService _logfileService;
        private readonly IDeviceMetaService _deviceMetaService;
        private readonly IFWFileService _fwFileService;
        private readonly IEventLogger _eventLogger;
        /// <summary>
        /// Create uses it to find the tenant a serial number is already registered to on the
        /// management hub.
        /// </summary>
        private readonly IDeviceRegistrationManager _deviceRegistrationManager;

        public DeviceController(
            ILogger<DeviceController> logger,
            IDeviceService deviceService, 
            IMapper mapper, 
            IDeviceDiscovery deviceDiscovery,
            ITenantService tenantService,
            IRallaRenCommunicator rallaRenCommunicator,
            RallaRen.Commands cmds,
            IDeviceTypeService deviceTypeService,
            ICryptoService cryptoService,
            IUnitOfWork unitOfWork,
            Func<HardwarePlatform, IConnectedDeviceDataProvider> connectedDeviceDataServiceResolver,
            IOptionsMonitor<DeviceManagementConfig> deviceManagementConfigOptions,
            IOptionsMonitor<DataExportConfig> dataExportConfigOptions,
            IActionDelegator actionDelegator,
            IFeaturePackService featurePackService,
            IServiceScopeFactory scopeFactory,
            ILogfileService logfileService,
            IDeviceMetaService deviceMetaService,
            IFWFileService fwFileService,
            IEventLogger eventLogger,
            IDeviceRegistrationManager deviceRegistrationManager
        ) : base(logger)
        {
            _deviceService = deviceService;
            _mapper = mapper;
            _deviceDiscovery = deviceDiscovery;
            _tenantService = tenantService;
            _rallaRenCommunicator = rallaRenCommunicator;
            _cmds = cmds;
            _deviceTypeService = deviceTypeService;
            _cryptoService = cryptoService;
            _unitOfWork = unitOfWork;
            _connectedDeviceDataServiceResolver = connectedDeviceDataServiceResolver;
            // CurrentValue is read once per controller instance; ASP.NET Core creates controllers
            // per request, so each request sees the configuration current at its start.
            _deviceManagementConfig = deviceManagementConfigOptions.CurrentValue;
            _dataExportConfig = dataExportConfigOptions.CurrentValue;
            _actionDelegator = actionDelegator;
            _featurePackService = featurePackService;
            _logfileService = logfileService;
            _deviceMetaService = deviceMetaService;
            _fwFileService = fwFileService;
            _eventLogger = eventLogger;
            _deviceRegistrationManager = deviceRegistrationManager;

            if(_deviceManagementConfig.UseManagementHub)
            {
                // Resolved only when the hub is in use, so with the hub off GetRequiredService is
                // never called for this service.
                _connectionManager = scopeFactory.CreateScope().ServiceProvider.GetRequiredService<IWebSocketConnectionManager>();
            }
        }

        [HttpGet("list", Name = "GetDevices")]
        [ProducesResponseType(typeof(ICollection<DeviceDto>), StatusCodes.Status200OK)]
        public IActionResult Get()
        {
            var devices = _deviceService.GetAll(DeviceReadOptions.ReadOnly);
            // AutoMapper turns each stored entity into the DTO shape returned to the client.
            var deviceDtos = _mapper.Map<DeviceDto[]>(devices);
            deviceDtos = deviceDtos.ToArray();
            return Ok(deviceDtos);
        }

        [HttpGet("{id}", Name = "GetDeviceById")]
        [ProducesResponseType(typeof(DeviceDto), StatusCodes.Status200OK)]
        public IActionResult GetById(string id)
        {
            _logger.LogInformation($"Get device <{id}>");
            var device = _deviceService.Get(id, DeviceReadOptions.ReadOnly);
            var dto = _mapper.Map<DeviceDto>(device);
            return Ok(dto);
        }

        [HttpGet("bulk", Name = "GetDeviceByIds")]
        [ProducesResponseType(typeof(ICollection<DeviceDto>), StatusCodes.Status200OK)]
        public IActionResult GetByIds([FromQuery(Name="ids")] string[] ids)
        {
            // Ids come from repeated query parameters, for example ?ids=a&ids=b yields two
            // entries.
            var device = _deviceService.Get(ids, DeviceReadOptions.ReadOnly);
            var dto = _mapper.Map<DeviceDto[]>(device);
            return Ok(dto);
        }

        [HttpGet("{id}/connected")]
        [ProducesResponseType(typeof(DeviceDto),StatusCodes.Status200OK)]
        public async Task<IActionResult> GetConnectedDevice(string id)
        {
            try
            {
                var dev = _deviceService.Get(id, DeviceReadOptions.ReadOnly);
                // Unknown ids get a 404 before any device communication starts.
                if (dev is null)
                {
                    return NotFound(CreateApiResponse(ApiResponseCode.DeviceNotExists));
                }

                // The returned device is only built in memory and is not saved.
                var vzDev = await CreateConnctedVZ(dev);

                return Ok(_mapper.Map<DeviceDto>(vzDev));
            }
            catch (Exception ex)
            {
                // Rethrow keeps the original exception, including WvApiException from
                // CreateConnctedVZ, for the request pipeline.
                _logger.LogError(ex, $"GetConnectedDevice({id}) failed");
                throw;
            }
        }

        /// <summary>
        /// Builds the VZ device in four device calls: model name, device type lookup,
        /// platform-specific connected data, then build number, and finally overwrites identity
        /// fields from the connected data. Any failed step throws WvApiException with status 400,
        /// so the caller gets either a complete device or an exception.
        /// </summary>
        public async Task<Device> CreateConnctedVZ(Device parentDev)
        {
            // Address and serial are copied so the commands can reach the device; DeviceType
            // starts as the parent's and is replaced once the model is known.
            var vzDev = new Device
            {
                Address = parentDev.Address,
                SerialNumber = parentDev.SerialNumber,
                DeviceType = parentDev.DeviceType,
                FWVersion = parentDev.FWVersion
            };

            // Set before the first command so every call below receives a device already marked as
            // the connected VZ.
            vzDev.IsConnectedVZ = true;

            // One token covers all calls, so the whole sequence, not each call alone, must finish
            // within CommunicationTimeout.
            using var cts = new CancellationTokenSource(_deviceManagementConfig.CommunicationTimeout);
            {
                var modelNameResult = await _cmds.GetVZModel(cts.Token, vzDev);
                if (modelNameResult.CommResult != CommResults.OK)
                {
                    throw new WvApiException(ApiResponseCode.CommunicationFailed, HttpStatusCode.BadRequest);
                }

                // With useFallback the lookup may substitute a type for an unrecognised model
                // name; a null result still means no usable type and is rejected.
                var deviceType = _deviceTypeService.GetDeviceTypeForDiscovery(modelNameResult.Value, useFallback: true);
                if(deviceType == null)
                {
                    throw new WvApiException(ApiResponseCode.DeviceModelUnknown, HttpStatusCode.BadRequest);
                }

                // GetValueOrDefault maps a type without a platform to the enum's zero value, so
                // such types still resolve a provider.
                var conDevData = await _connectedDeviceDataServiceResolver(deviceType.Platform.GetValueOrDefault()).GetConnectedDeviceData(vzDev, cts.Token);
                // A null result and data that was not collected are both treated as a
                // communication failure.
                if(conDevData == null || !conDevData.DataCollected)
                {
                    throw new WvApiException(ApiResponseCode.CommunicationFailed, HttpStatusCode.BadRequest);
                }

                // The type is assigned only after the connected data was read, so the parent's
                // type is what the earlier calls saw.
                vzDev.DeviceType = deviceType;

                // Only the presence of a build number is checked; the returned value is not
                // assigned anywhere in this method.
                var buildNrResult = await _cmds.GetBuildNumber(cts.Token, vzDev);
                if (string.IsNullOrEmpty(buildNrResult))
                {
                    _logger.LogWarning("/S={serial} Could nor receive buildNr", vzDev.SerialNumber);
                    throw new WvApiException(ApiResponseCode.CommunicationFailed, HttpStatusCode.BadRequest);
                }

                // At this point vzDev carries its new type but still the parent's FWVersion, which
                // is only replaced below.
                _fwFileService.UpdateVersionInfos(vzDev);

                // set values from connected device data to avoid doubled api requests
                vzDev.Address = conDevData.IpAddress;
                // Identity fields are taken from the connected data so no further requests to the
                // device are needed.
                vzDev.SerialNumber = conDevData.SerialNumber;
                vzDev.Description = conDevData.DisplayName;
                // A leading "V" is stripped, so "V2.1.0" becomes "2.1.0"; a version without it is
                // kept as is.
                vzDev.FWVersion = conDevData.FWVersion.StartsWith("V") ? conDevData.FWVersion[1..] : conDevData.FWVersion;
                vzDev.AvailableFWVersions = vzDev.AvailableFWVersions;
                vzDev.CurrentStates.OperatingState = OperatingState.Running;
                // OperatingState is always Running for this view; only the power state comes from
                // the device.
                vzDev.CurrentStates.ConnectionState = conDevData.IsOn ? ConnectionState.On : ConnectionState.Off;

                return vzDev;
            }
        }

        [HttpPost()]
        [ProducesResponseType(typeof(int), StatusCodes.Status201Created)]
        public async Task<IActionResult> Create([FromBody] DeviceDto dto)
        {
            // Declared outside the try so the catch can log the failure with whatever was
            // discovered, or with the DTO values when discovery never ran.
            Device discoveredDevice = null;
            try
            {
                _logger.LogInformation($"Create device <{dto.Address}> {(_tenantService.OrganizationManagement ? "with" : "without")} OrganizationManagement permission");

                DeviceMeta deviceMeta = null;

                // Looks across all devices regardless of filtering; SingleOrDefault throws when
                // more than one stored device has this address, which ends in the catch block.
                var currentDevice = _deviceService.GetUnfiltered(x => x.Address == dto.Address, DeviceReadOptions.AllProperties).SingleOrDefault();
                if (currentDevice != null)
                {
                    _logger.LogWarning("/S={serial} Device with adress <{address}> already exists", currentDevice.SerialNumber, dto.Address);
                    LogDeviceCreationResult(EventResult.Failure, "Device already exists", dto, currentDevice);
                    return BadRequest(CreateApiResponse(ApiResponseCode.DeviceAlreadyExists, dto.Address));
                }

                // DiscoverManually contacts the address; null means nothing answered there and the
                // request ends with 404.
                discoveredDevice = await _deviceDiscovery.DiscoverManually(dto.Address);
                if (discoveredDevice == null)
                {
                    _logger.LogWarning("Cannot add device <{address}>", dto.Address);
                    LogDeviceCreationResult(EventResult.Failure, "Device not reachable", dto, discoveredDevice);
                    return NotFound(CreateApiResponse(ApiResponseCode.DeviceNotReachable, dto.Address));
                }

                // Only with the hub enabled, and only when GetTenantId returns a value, since the
                // is-int pattern fails on null. Example: registered to tenant 3 and requested 5 is
                // rejected; requested 3 continues.
                if (_deviceManagementConfig.ManagementHub.Enabled
                    && _deviceRegistrationManager.GetTenantId(discoveredDevice.SerialNumber) is int precedingTenantId
                    && dto.TenantId != precedingTenantId
                    )
                {
                    _logger.LogWarning("/S={serial} Registration with tenant <{tenantId}> already exists, desired: <{desiredTenantId}>", discoveredDevice.SerialNumber, discoveredDevice.DeviceMeta.TenantId, dto.TenantId);
                    LogDeviceCreationResult(EventResult.Failure, "Registered to another tenant", dto, discoveredDevice);

                    return BadRequest(CreateApiResponse(ApiResponseCode.RegistrationWithDifferentTenantExists, dto.Address));
                }

                var precedingTags = discoveredDevice.DeviceMeta?.DeviceMetaTags?.Select(x => x.TagId) ?? Array.Empty<int>();
                var desiredTags = dto.Tags?.Select(x => x.Id) ?? Array.Empty<int>();

                // The union gains entries only when the request asks for a tag the device does not
                // already have.
                var unionTags = precedingTags.Union(desiredTags).ToArray();

                // Rejects only when both lists are non-empty and the request adds a new tag.
                // Example: existing {1,2} with desired {2} gives a union of length 2 and passes;
                // desired {3} gives length 3 and is rejected.
                if (precedingTags.Any() && desiredTags.Any() && unionTags.Length != precedingTags.Count())
                {
                    _logger.LogWarning("/S={serial} Registration with different tags already exists. Desired={desiredTags}, Existing={existingTags}", discoveredDevice.SerialNumber, $"{string.Join(", ", desiredTags)}", $"{string.Join(", ", precedingTags)}");
                    LogDeviceCreationResult(EventResult.Failure, "Registered with different tags", dto, discoveredDevice);
                    return BadRequest(CreateApiResponse(ApiResponseCode.RegistrationWithDifferentTagsExists, dto.Address));
                }

                discoveredDevice.Content = dto.Content;

                // An existing tenant assignment takes precedence over the requested tenant; the
                // requested one applies only while the device is unassigned.
                int? tenantId = dto.TenantId;
                if (discoveredDevice.DeviceMeta.TenantId != TenantConst.UNASSIGNED_TENANT_ID)
                {
                    tenantId = discoveredDevice.DeviceMeta.TenantId;
                }

                // Existing tags likewise win over requested tags whenever the device already has
                // any.
                var tags = dto.Tags;
                if (discoveredDevice.DeviceMeta.DeviceMetaTags != null && discoveredDevice.DeviceMeta.DeviceMetaTags.Any())
                {
                    tags = _mapper.Map<TagDto[]>(discoveredDevice.DeviceMeta.DeviceMetaTags.Select(x => x.Tag));
                }

                // Metadata is looked up or created by serial number with the tenant and tags
                // chosen above.
                deviceMeta = _deviceMetaService
                    .GetOrCreateMetaData(discoveredDevice.SerialNumber, tenantId, tags, false);

                discoveredDevice.DeviceMeta = deviceMeta;

                // A blank password is replaced with a fixed default, so TrySetPassword always
                // verifies a non-empty password against the device.
                if (string.IsNullOrWhiteSpace(dto.Password))
                {
                    dto.Password = "Password";
                }

                // A null result means the password was verified and its encrypted form stored on
                // discoveredDevice; any other result is the error response returned unchanged.
                var result = await TrySetPassword(discoveredDevice, dto.Password);
                if (result != null)
                {
                    _logger.LogWarning("/S={serial} Failed to set password on device creation attempt", discoveredDevice.SerialNumber);
                    LogDeviceCreationResult(EventResult.Failure, "Failed to set password", dto, discoveredDevice);
                    return result;
                }

                // Nothing is written to the database for any of the earlier rejections; saving
                // happens only after all checks and the password verification passed.
                var deviceRepository = _unitOfWork.GetRepository<Device>();

                deviceRepository.UpdateRange([discoveredDevice]);

                _unitOfWork.SaveChanges();

                LogDeviceCreationResult(EventResult.Successful, string.Empty, dto, discoveredDevice);

                // Returns 201 with a location built from GetById and the entity's Id, and with the
                // mapped device as the body.
                return CreatedAtAction(nameof(GetById), new { id = discoveredDevice.Id }, _mapper.Map<DeviceDto>(discoveredDevice));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Create({dto.Address}) failed");
                // The failure event is written before the rethrow, so even unexpected errors
                // appear in the device event log.
                LogDeviceCreationResult(EventResult.Failure, "Failed to add device", dto, discoveredDevice);
                throw;
            }
        }

        /// <summary>
        /// Writes one CreateDevice event. Without a device, the fields come from the DTO with a
        /// placeholder serial and an empty FW version; with a device, they come from the device,
        /// falling back to the DTO's tenant when there is no metadata.
        /// </summary>
        private void LogDeviceCreationResult(EventResult result, string errorMessage, DeviceDto dto, Device device = null)
        {
            if(device == null)
            {
                _eventLogger.AddDeviceLogs(
                    UserAction.CreateDevice,
                    EventTrigger.User,
                    [
                        new EventLogDevice
                            {
                                // Placeholder used when the request carried no serial number.
                                SerialNumber = string.IsNullOrEmpty(dto.SerialNumber) ? "- - -" : dto.SerialNumber,
                                IpAddress = dto.Address,
                                Description = dto.Description,
                                FWVersion = string.Empty,
                                TenantId = dto.TenantId,
                                State = result,
                                ErrorMessage = errorMessage
                            }
                    ]);
            }
            else
            {
                _eventLogger.AddDeviceLogs(
                    UserAction.CreateDevice,
                    EventTrigger.User,
                    [
                        new EventLogDevice
                            {
                                SerialNumber = device.SerialNumber,
                                IpAddress = device.IpAddress,
                                Description = device.Description,
                                FWVersion = device.FWVersion,
                                TenantId = device.DeviceMeta?.TenantId ?? dto.TenantId,
                                State = result,
                                ErrorMessage = errorMessage
                            }
                    ]);
            }
        }

        [HttpGet("logfile/{actionId}")]
        public IActionResult DownloadLogArchive(string actionId)
        {
            try
            {
                // The archive path is looked up by the action that downloaded the logs.
                var path = _logfileService.GetDownloadedLogArchivePath(actionId);

                // FileStreamResult disposes the stream once the response has been written.
                var fileStream = System.IO.File.OpenRead(path);
                var fileInfo = new FileInfo(path);
                // The download name encodes the archive's creation time with the
                // yyyy-MM-dd-HH-mm-ss pattern.
                return File(fileStream, "application/octet-stream",
                    "device_logfiles_" + fileInfo.CreationTime.ToString("yyyy-MM-dd-HH-mm-ss") + ".zip");
            }
            catch (FileNotFoundException ex)
            {
                _logger.LogError(ex, "Could not find actions '{actionId}' log-archive", actionId);
                // A missing archive answers 400 with FileNotFound rather than 404; any other error
                // answers 400 UnexpectedError, and nothing is rethrown.
                return BadRequest(CreateApiResponse(ApiResponseCode.FileNotFound));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Unexpected error when delivering logfile of action <{actionId}>");
                return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
            }
        }

        [HttpPut("{deviceId}")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public async Task<IActionResult> Update(string deviceId, [FromBody] DeviceDto dto)
        {
            try
            {
                _logger.LogInformation($"/S={dto.SerialNumber} Update device <{dto.Address}>");

                // This copy supplies the previous values for change detection and device
                // communication; DBdevice below is the instance that gets changed and saved.
                var device = _deviceService.Get(deviceId, DeviceReadOptions.AllProperties);
                if (device == null)
                {
                    return NotFound(CreateApiResponse(ApiResponseCode.DeviceNotExists));
                }

                var deviceMetas = _deviceMetaService.GetDeviceMetasfromRepo(new List<string> { device.SerialNumber });
                // A device without metadata counts as unassigned for the visibility check.
                var tenantId = deviceMetas.FirstOrDefault()?.TenantId ?? TenantConst.UNASSIGNED_TENANT_ID;

                // Users without organization management may only change devices whose tenant is
                // visible to them.
                if (!_tenantService.OrganizationManagement && !_tenantService.VisibleTenantIds.Contains(tenantId))
                {
                    _logger.LogWarning($"User <{HttpContext.User.Identity.Name}> cannot update device <{deviceId}>");
                    return BadRequest(CreateApiResponse(ApiResponseCode.DeviceNotVisible));
                }

                var deviceRepository = _unitOfWork.GetRepository<Device>();

                // Loaded again through the repository by the serial number sent in the DTO; all
                // changes below go onto this instance.
                var DBdevice = deviceRepository.Find(x => x.SerialNumber == dto.SerialNumber);

                // Optimistic concurrency: the client must send back the token it read, and any
                // mismatch ends with 400 before anything is changed.
                if (DBdevice.ConcurrencyToken != dto.ConcurrencyToken)
                {
                    _logger.LogWarning("/S={serial} Concurrent change occured. Save is aborted. Expected/Actual ({expectedToken}/{actualToken})", DBdevice.SerialNumber, DBdevice.ConcurrencyToken, dto.ConcurrencyToken);
                    return BadRequest(CreateApiResponse(ApiResponseCode.ConcurrentUpdateFailed));
                }

                // An address change is accepted only if something answers discovery at the new
                // address.
                if (dto.Address != device.Address)
                {
                    var disoveredDevice = await _deviceDiscovery.DiscoverManually(dto.Address);
                    if (disoveredDevice == null)
                    {
                        _logger.LogWarning($"Address <{dto.Address}> cannot be reached -> no UPDATE");
                        return NotFound(CreateApiResponse(ApiResponseCode.DeviceNotReachable, dto.Address));
                    }

                    DBdevice.Address = dto.Address;
                }

                // A reset clears the stored password; otherwise a non-empty password is verified
                // on the device and stored encrypted, and an empty one leaves the stored password
                // unchanged.
                if (dto.IsClientPasswordReset)
                {
                    DBdevice.Password = string.Empty;
                }
                else if (!string.IsNullOrEmpty(dto.Password))
                {
                    var result = await TrySetPassword(DBdevice, dto.Password);
                    if(result != null)
                    {
                        // Pulls the API response code from a BadRequestObjectResult to attach to
                        // the failure event; any other result type yields an empty string.
                        var originalApiResponseCode = (result as BadRequestObjectResult)?.Value is ApiResponse res ? res.Code.ToString() : string.Empty;
                        _eventLogger.Add(device.DeviceId, UserAction.ChangePassword, EventTrigger.User, EventResult.Failure, "", originalApiResponseCode);

                        return result;
                    }
                }

                // Change Tenant?
                if (!_tenantService.OrganizationManagement && !_tenantService.VisibleTenantIds.Contains(dto.TenantId))
                {
                    // Besides the device's current tenant, the requested target tenant must also
                    // be visible unless the user has organization management.
                    return BadRequest(CreateApiResponse(ApiResponseCode.Unauthorized));
                }

                // The flags are computed before the metadata is replaced, so they compare the
                // stored state with the request.
                bool wasPasswordChanged = !string.IsNullOrEmpty(dto.Password);
                bool isTenantChange = (DBdevice.DeviceMeta?.TenantId ?? TenantConst.UNASSIGNED_TENANT_ID) == dto.TenantId ? false : true;
                // SequenceEqual depends on order, so tags [1,2] against [2,1] count as a change;
                // if the stored metadata or its tag list is null, the ?? true branch reports no
                // tag change, and null requested tags are compared as an empty list.
                bool isTagChange = DBdevice.DeviceMeta?.DeviceMetaTags?.Select(t => t.TagId).SequenceEqual(dto.Tags?.Select(t => t.Id) ?? Array.Empty<int>()) ?? true ? false : true;
                // Compares the request against the _deviceService copy, whose content DBdevice
                // mirrored before the assignment below.
                bool isContentChange = dto.Content == device.Content ? false : true;

                // The tenant is passed only when it changed, null otherwise; the requested tags
                // are always passed.
                DBdevice.DeviceMeta = _deviceMetaService
                    .GetOrCreateMetaData(device.SerialNumber, isTenantChange ? dto.TenantId : null, dto.Tags.ToList(), false);

                DBdevice.Content = dto.Content;

                // A rename also writes the new name to the device, which requires admin access.
                if (dto.Description != device.Description)
                {
                    DBdevice.Description = dto.Description;

                    using var cts = new CancellationTokenSource(_deviceManagementConfig.CommunicationTimeout);
                    {
                        // WithPersistedPasswordFallback lets the stored password be used when the
                        // request carries none.
                        var accessCredentials = new LoginCredentials
                        {
                            Password = string.IsNullOrEmpty(dto.Password) ? null : dto.Password,
                            WithPersistedPasswordFallback = true
                        };

                        // With neither a new nor a stored password the rename is refused; this
                        // return comes before SaveChangesAsync, so the field changes made above
                        // are not saved by this call.
                        if (string.IsNullOrEmpty(accessCredentials.Password) && string.IsNullOrEmpty(device.Password))
                        {
                            _logger.LogWarning("/S={serial} No password provided -> skip rename", device.SerialNumber);
                            return BadRequest(CreateApiResponse(ApiResponseCode.AdminPasswordNotProvided));
                        }

                        // Access is checked with the _deviceService copy, whose stored password is
                        // still the one from before this request.
                        var result = await _rallaRenCommunicator.EnsureAccessPermitted(cts.Token, device, accessCredentials);

                        if (result != AccessPermittedResult.Granted)
                        {
                            _logger.LogWarning("/S={serial} Invalid password -> skip rename", device.SerialNumber);
                            return BadRequest(CreateApiResponse(ApiResponseCode.AdminPasswordInvalid));
                        }

                        var actionPayload = new RenameDeviceActionPayloadDto
                        {
                            DeviceIds = new List<string>() { device.DeviceId },
                            NewName = dto.Description,
                        };

                        // The rename itself runs as a user action through the delegator, with a
                        // payload naming only this device.
                        await _actionDelegator.Run(UserAction.RenameDevice, new UserActionContext(HttpContext, actionPayload));
                    }
                }

                // One save persists every change made to DBdevice in this request.
                await _unitOfWork.SaveChangesAsync();

                // Reloaded so the response and the event texts show the saved tenant, tags and
                // content.
                device = _deviceService.Get(DBdevice.SerialNumber, DeviceReadOptions.AllProperties);

                // Events are written only after the save succeeded, one per kind of change
                // detected above.
                if (wasPasswordChanged) _eventLogger.Add(device.DeviceId, UserAction.ChangePassword, EventTrigger.User, EventResult.Successful);
                if (isTenantChange) _eventLogger.Add(device.DeviceId, UserAction.ChangeTenant, EventTrigger.User, EventResult.Successful, device.DeviceMeta?.Tenant?.Name ?? "Unassigned");
                if (isTagChange) _eventLogger.Add(device.DeviceId, UserAction.ChangeTags, EventTrigger.User, EventResult.Successful, string.Join(", ", device.DeviceMeta?.DeviceMetaTags?.Select(t => t.Tag?.Name)));
                if (isContentChange) _eventLogger.Add(device.DeviceId, UserAction.ChangeContent, EventTrigger.User, EventResult.Successful, device.Content);
                return Ok(_mapper.Map<DeviceDto>(device));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Update({deviceId}) failed");
                throw;
            }
        }

        /// <summary>
        /// Returns null when the device accepted the password or when the check was skipped, and a
        /// 400 result for each known refusal. If the device requires an admin PIN, null is returned
        /// without trying the password at all.
        /// </summary>
        private async Task<IActionResult> TryEnsurePasswordValidity(CancellationToken cancellationToken, Device device, string password)
        {
            IActionResult errorResult = null;

            var isAdminPinRequired = await _rallaRenCommunicator.IsAdminPinRequired(cancellationToken, device);
            if (isAdminPinRequired)
            {
                return errorResult;
            }

            var accessCredentials = new LoginCredentials
            {
                Password = password,                
            };

            var result = await _rallaRenCommunicator.EnsureAccessPermitted(cancellationToken, device, accessCredentials);
            switch (result)
            {
                case AccessPermittedResult.Granted:
                    break;               
                // A PIN requirement reported here is treated like a granted login.
                case AccessPermittedResult.Denied_AdminPINRequired:
                    break;
                case AccessPermittedResult.Denied:
                    _logger.LogWarning("Password was invalid for device <" + device.DeviceId + ">");
                    errorResult = BadRequest(CreateApiResponse(ApiResponseCode.AdminPasswordInvalid));
                    break;
                case AccessPermittedResult.Denied_SIPActive:
                    _logger.LogWarning("Single user access is active for device <" + device.DeviceId + ">");
                    errorResult = BadRequest(CreateApiResponse(ApiResponseCode.SingleUserAccessIsActive));
                    break;
                case AccessPermittedResult.Denied_EthernetModeOff:
                    _logger.LogWarning("Ethernet mode is set to OFF for device <" + device.DeviceId + ">");
                    errorResult = BadRequest(CreateApiResponse(ApiResponseCode.EthernetModeIsOff));
                    break;
                case AccessPermittedResult.ConnectionFailed:
                    _logger.LogWarning("Connecting to device <" + device.DeviceId + "> failed");
                    errorResult = BadRequest(CreateApiResponse(ApiResponseCode.ConnectionFailed));
                    break;
                case AccessPermittedResult.CommunicationError:
                    _logger.LogWarning("Communicating with device <" + device.DeviceId + "> failed");
                    errorResult = BadRequest(CreateApiResponse(ApiResponseCode.CommunicationFailed));
                    break;
                default:
                    // Any result not listed above is only logged and treated as success.
                    _logger.LogWarning("Unknown AccessPermittedResult: " + Enum.GetName(result.GetType(), result) + " -> Ignored");
                    break;
            }

            return errorResult;
        }

        /// <summary>
        /// Changes only the entity, never the database; the caller decides when to save. A
        /// non-empty password is verified on the device before being encrypted and assigned, and an
        /// empty one clears the stored password to null.
        /// </summary>
        private async Task<IActionResult> TrySetPassword(Device device, string newPassword)
        {
            if (!string.IsNullOrEmpty(newPassword))
            {
                using var cts = new CancellationTokenSource(_deviceManagementConfig.CommunicationTimeout);
                var passwordErrorResult = await TryEnsurePasswordValidity(cts.Token, device, newPassword);

                // IMPORTANT -> do not change the credentials on the device until its clear that the password is known.
                // otherwise this could lead to a lockout on the device.
                if (passwordErrorResult != null)
                {
                    return passwordErrorResult;
                }

                device.Password = _cryptoService.Encrypt(newPassword);
            }
            else
            {
                device.Password = null;
            }

            return null;
        }

        [HttpDelete("{deviceId}")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public IActionResult DeleteDevice(string deviceId)
        {
            try
            {
                _logger.LogInformation($"Delete device <{deviceId}");
                
                // The filtered lookup finds only devices this request may see.
                var existingDevice = _deviceService.Get(deviceId, DeviceReadOptions.AllProperties);
                if (existingDevice is null)
                {
                    // A second, unfiltered lookup separates a device that exists but isn't visible
                    // (400) from one that doesn't exist (404).
                    var unfilteredDevices = _deviceService.GetUnfiltered(deviceId, DeviceReadOptions.AllProperties);
                    if (unfilteredDevices is not null)
                    {
                        _logger.LogWarning($"/S={unfilteredDevices.SerialNumber} Trying to delete a device without tenant permissions");
                        LogDeviceDeletionResult(EventResult.Failure, new[] { deviceId }, "Device not visible", new[] { unfilteredDevices });
                        return BadRequest(CreateApiResponse(ApiResponseCode.DeviceNotVisible));
                    }
                    _logger.LogWarning($"Could not find device with id <{deviceId}> that should be deleted");
                    LogDeviceDeletionResult(EventResult.Failure, new[] { deviceId }, "Device not found");
                    return NotFound(CreateApiResponse(ApiResponseCode.DeviceNotExists));
                }
                
                // RemoveDevices returning false is answered with 409 and no hub notification.
                var res = _deviceService.RemoveDevices(new[] { existingDevice.DeviceId });
                if (!res)
                {
                    _logger.LogWarning($"/S={existingDevice.SerialNumber} Failed to delete device due to race-condition");
                    LogDeviceDeletionResult(EventResult.Failure, new[] { deviceId }, "Race condition", new[] { existingDevice });
                    return Conflict(CreateApiResponse(ApiResponseCode.RaceConditionProblem));
                }

                // The hub is told about the deletion only after the record was removed, and only
                // for devices connected through it.
                if (_deviceManagementConfig.UseManagementHub && existingDevice.IsMgmtHubDevice)
                {
                    _connectionManager.HandleDeviceDeletion(existingDevice.SerialNumber);
                }

                LogDeviceDeletionResult(EventResult.Successful, new[] { deviceId }, string.Empty, new[] { existingDevice });
                
                return Ok();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to delete device <{deviceId}>");
                // Unexpected errors are logged as an event with the exception message and answered
                // with 400 instead of being rethrown.
                _eventLogger.Add(deviceId, UserAction.DeleteDevice, EventTrigger.User, EventResult.Failure, "", ex.Message);
                return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
            }
        }

        /// <summary>
        /// All-or-nothing: every id must resolve to a device and every device must be visible
        /// before any is removed. Example: three ids with two found answers 404 and nothing is
        /// deleted.
        /// </summary>
        [HttpDelete("bulk")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public IActionResult DeleteDevices([FromQuery(Name = "ids")] string[] deviceIds)
        {
            try
            {
                _logger.LogInformation($"Delete {deviceIds.Length} devices <{string.Join(",", deviceIds)}>");

                var existingDevices = _deviceService.Get(deviceIds, DeviceReadOptions.AllProperties);

                if (existingDevices == null || existingDevices.Count() != deviceIds.Count())
                {
                    _logger.LogWarning($"Failed to bulk-delete {deviceIds.Length} devices <{string.Join(",", deviceIds)}> (Some IDs are not found)");
                    LogDeviceDeletionResult(EventResult.Failure, deviceIds, "Device not found", existingDevices.ToArray());
                    return NotFound(CreateApiResponse(ApiResponseCode.DeviceNotExists));
                }

                var forbiddenDevices = new List<Device>();
                foreach (var device in existingDevices)
                {
                    var deviceMetas = _deviceMetaService.GetDeviceMetasfromRepo(new List<string> { device.SerialNumber });
                    // Visibility is checked per device against its stored metadata's tenant.
                    var tenantId = deviceMetas.FirstOrDefault().TenantId;

                    if (!_tenantService.OrganizationManagement && !_tenantService.VisibleTenantIds.Contains(tenantId))
                    {
                        forbiddenDevices.Add(device);
                    }
                }
                if (forbiddenDevices.Any())
                {
                    _logger.LogWarning($"Failed to bulk-delete {deviceIds.Length} devices <{string.Join(",", deviceIds)}> due to missing permissions");
                    LogDeviceDeletionResult(EventResult.Failure, deviceIds, "Device not visible", existingDevices.ToArray());
                    return BadRequest(CreateApiResponse(ApiResponseCode.DeviceNotVisible));
                }

                // A false result means the removal didn't go through as a whole; the answer is 409
                // and the hub is not notified.
                if (!_deviceService.RemoveDevices(deviceIds))
                {
                    _logger.LogWarning($"Failed to bulk-delete {deviceIds.Length} devices <{string.Join(",", deviceIds)}> due to race-condition issue");
                    LogDeviceDeletionResult(EventResult.Failure, deviceIds, "Race condition", existingDevices.ToArray());
                    return Conflict(CreateApiResponse(ApiResponseCode.RaceConditionProblem));
                }

                if (_deviceManagementConfig.UseManagementHub)
                {
                    // Each removed device that was connected through the hub is reported to the
                    // connection manager.
                    existingDevices.Where(d => d.IsMgmtHubDevice).ToList().ForEach(d => _connectionManager.HandleDeviceDeletion(d.SerialNumber));
                }

                LogDeviceDeletionResult(EventResult.Successful, deviceIds, string.Empty, existingDevices.ToArray());

                return Ok();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to bulk-delete devices <{deviceIds}>", string.Join(", ", deviceIds));
                LogDeviceDeletionResult(EventResult.Failure, deviceIds, ex.Message);
                return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
            }
        }

        /// <summary>
        /// Builds one DeleteDevice event per id. The current record from GetUnfiltered is
        /// preferred, then the matching entry in devices; ids found in neither are dropped, so a
        /// "Device not found" call for an unknown id writes an empty event set.
        /// </summary>
        private void LogDeviceDeletionResult(EventResult result, string[] deviceId, string message, Device[] devices = null)
        {
            var logs = deviceId
                .Select(deviceId =>
                {
                    var device = _deviceService.GetUnfiltered(deviceId, DeviceReadOptions.AllProperties) ?? devices?.FirstOrDefault(d => d.DeviceId == deviceId);
                    if (device is null)
                    {
                        return null;
                    }

                    return new EventLogDevice
                    {
                        SerialNumber = device.SerialNumber,
                        IpAddress = device.IpAddress,
                        Description = device.Description,
                        FWVersion = device.FWVersion,
                        TenantId = device.DeviceMeta?.TenantId ?? TenantConst.UNASSIGNED_TENANT_ID,
                        State = result,
                        ErrorMessage = message
                    };
                })
                .Where(e => e is not null)
                .ToArray();

            _eventLogger.AddDeviceLogs(UserAction.DeleteDevice, EventTrigger.User, logs);
        }

        [HttpGet("export")]
        public IActionResult Export()
        {
            try
            {
                var devices = _deviceService.GetAll(DeviceReadOptions.AllProperties);

                using var ms = new MemoryStream();

                // The null-conditional count logs an empty value when the service returned null.
                _logger.LogDebug("Export <{deviceCount}> devices as csv", devices?.Count());

                // Invariant culture keeps number and date formatting independent of the server's
                // culture; only the delimiter comes from configuration.
                var config = new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
                {
                    Delimiter = _dataExportConfig.CSVDelimiter,
                };

                byte[] fileContent;
                using (StreamWriter sw = new StreamWriter(ms, Encoding.UTF8))
                using (CsvWriter csvWriter = new CsvWriter(sw, config, false))
                {
                    // DeviceMapping decides which columns are written and how they are named.
                    csvWriter.Context.RegisterClassMap<DeviceMapping>();
                    csvWriter.WriteRecords(devices);
                    // Both writers are flushed before ToArray so every buffered byte is in the
                    // memory stream when it is copied.
                    csvWriter.Flush();
                    sw.Flush();
                    ms.Position = 0;
                    fileContent = ms.ToArray();
                }

                // A timestamp from DateTimeHelper keeps successive export file names distinct.
                var fileName = "devices_export_" + DateTimeHelper.ToString(DateTime.Now) + ".csv";

                return File(fileContent, "application/octet-stream", fileName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Unexptected error exporting devices");
                return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
            }
        }

        [HttpPut("trylogin")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        public async Task<ActionResult<AccessPermittedResult>> CanAdminLogin([FromBody] DeviceLoginRequestDto loginRequest)
        {
            try
            {
                var responses = new List<DeviceLoginResponseDto>();
                var verificationTasks = new Dictionary<Device, Task<AccessPermittedResult>>();
                var passwordAvailability = new Dictionary<string, bool>();
                // Each credential entry starts its own login check at once; the checks run
                // concurrently and are only awaited after the loop.
                foreach (var credentials in loginRequest.AdminCredentials)
                {
                    var clonedDev = _deviceService.Get(credentials.DeviceId, DeviceReadOptions.AllProperties);
                    if (clonedDev == null)
                    {
                        // An unknown id ends the request with 404.
                        return NotFound(CreateApiResponse(ApiResponseCode.DeviceNotExists));
                    }
                    
                    // Recorded before any check runs, so UsePersistedPassword shows whether a
                    // password was stored before this request; a repeated DeviceId makes Add
                    // throw, which reaches the rethrowing catch.
                    passwordAvailability.Add(clonedDev.DeviceId, !string.IsNullOrEmpty(clonedDev.Password));

                    verificationTasks.Add(clonedDev,  Task.Run(async () =>
                       {
                           try
                           {
                               // Each check gets its own timeout token, so one slow device does
                               // not shorten the time left for the others.
                               using var cts = new CancellationTokenSource(_deviceManagementConfig.CommunicationTimeout);
                               
                               var accessCredentials = new LoginCredentials
                               {
                                   Password = credentials.Password,
                                   AdminPin = credentials.AdminPin,
                                   WithPersistedPasswordFallback = string.IsNullOrEmpty(credentials.Password)
                               };

                               var result = await _rallaRenCommunicator.EnsureAccessPermitted(cts.Token, clonedDev, accessCredentials);
                               
                               // A supplied password that the device accepted replaces the stored
                               // one, encrypted.
                               if (result == AccessPermittedResult.Granted && !string.IsNullOrEmpty(credentials.Password))
                               {
                                   // Change Password
                                   var newPw = _cryptoService.Encrypt(credentials.Password);

                                   _logger.LogInformation("/S={serial} Change Password ...", clonedDev.SerialNumber);
                                   
                                   await _deviceService.UpdateFlatDeviceAsync(clonedDev.SerialNumber, d =>
                                   {
                                       d.Password = newPw;
                                       return;
                                   });
                               }

                               return result;
                           }
                           catch (CryptographicException cryptoEx)
                           {
                               // A stored password that can no longer be decrypted is cleared and
                               // the device is reported as ConnectionFailed.
                               _logger.LogWarning(cryptoEx, $"Password of device <{clonedDev.Key}> is deleted");

                               // Reset password to avoid repeated failed decryption
                               await _deviceService.UpdateFlatDeviceAsync(clonedDev.SerialNumber, d =>
                               {
                                   d.Password = null;
                                   return;
                               });

                               return AccessPermittedResult.ConnectionFailed;
                           }
                       }));
                }

                // After WhenAll every task has completed, so reading Result below doesn't block.
                await Task.WhenAll(verificationTasks.Values.ToArray());

                foreach (var kv in verificationTasks)
                {
                    var deviceId = kv.Key.DeviceId;
                    responses.Add(new DeviceLoginResponseDto
                    {
                        DeviceId = deviceId,
                        DeviceAccess = kv.Value.Result,
                        UsePersistedPassword = passwordAvailability[deviceId]
                    });
                }

                // Each response pairs the access result with the stored-password flag from before
                // the checks.
                return Ok(_mapper.Map<DeviceLoginResponseDto[]>(responses));
            }
            catch (Exception)
            {
                _logger.LogError("CanAdminLogin(...) failed");
                throw;
            }
        }

        [HttpPost("featurepacks")]
        [ProducesResponseType(typeof(ICollection<FeaturePackResponseDto>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetDeviceFeaturePacks([FromBody] FeaturePackRequestDto request)
        {
            try
            {
                // One feature-pack request is started per device found, and all run in parallel;
                // ids that Get does not return are simply absent from the answer.
                var featurePackRequestTasks = _deviceService.Get(request.DeviceIds, DeviceReadOptions.AllProperties)
                                                            .Select(dev => _featurePackService.TryGetFeaturePackInfoAsync(dev.DeviceId)).ToList();

                await Task.WhenAll(featurePackRequestTasks);

                // Null results are left out, so the list can be shorter than the list of requested
                // ids.
                var devicePackResponses = featurePackRequestTasks
                    .Where(t => t.Result != null)
                    .Select(t => t.Result)
                    .ToList();
                return Ok(devicePackResponses);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"GetDeviceFeaturePacks for devices {string.Join(", ", request.DeviceIds)} failed");
                return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
            }
        }

        [HttpGet("{deviceId}/featurepacks")]
        [ProducesResponseType(typeof(FeaturePackResponseDto), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetFeaturePacks(string deviceId)
        {
            // A null result from the service is answered with 400 ActionFailed.
            var responseDto = await _featurePackService.TryGetFeaturePackInfoAsync(deviceId);
            if(responseDto != null)
            {
                return Ok(responseDto);
            }
            return BadRequest(CreateApiResponse(ApiResponseCode.ActionFailed));
        }
    }
}
