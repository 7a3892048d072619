/*
 * Serves the public read-only device API behind the public-API authorization attribute. Devices
 * come from the device service and are turned into public DeviceInfo DTOs with AutoMapper: either
 * one device looked up by serial number, or a list filtered by connection state and device name.
 * Errors are logged and returned as a 500 problem, unknown devices as 404 and an unparseable state
 * as 400.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using LorviRio.MgmtTool.Api.Controllers;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.Authorization;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Controllers
{
    /// <summary>
    /// PublicApi-Controller
    /// </summary>
    [PublicApiAuthorize]
    [Route("api")]
    [ApiExplorerSettings(IgnoreApi = false)]
    public class PublicApiController : MtBaseController
    {
        private readonly IDeviceService _deviceService;
        private readonly IMapper _mapper;
        public PublicApiController(ILogger<PublicApiController> logger,
            IDeviceService deviceService,
            IMapper mapper) : base(logger)
        {
            _deviceService = deviceService;
            _mapper = mapper;
        }

        /// <summary>
        /// Gives the current state of a device, requesting it by its serial-number
        /// </summary>
        /// <param name="serialNumber">device-serial number</param>
        /// <returns>current-state object</returns>
        [HttpGet("device/infos/{serialNumber}")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(Dto.Public.DeviceInfo), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public ActionResult<Dto.Public.DeviceInfo> GetDeviceInfo([FromRoute] long serialNumber)
        {
 
            try
            {
                // The numeric route value is turned back into a string key, so 1234 is looked up
                // as "1234"; leading zeros in the URL are lost in this conversion.
                Dal.Models.Device dev = _deviceService.GetUnfiltered(serialNumber.ToString(), DeviceReadOptions.ReadOnly);
                if (dev == null)
                    return Problem("Unkown device", HttpContext.Request.Path, StatusCodes.Status404NotFound, "Unknown device");
                else
                    return Ok(_mapper.Map<Dto.Public.DeviceInfo>(dev));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Cannot get state for <{serialNumber}>");
                return InternalServerProblem();
            }
        }

        /// <summary>
        /// Gives a list of devices filtered by connection-state
        /// </summary>
        /// <param name="state">Connection-State filter criteria</param>
        [HttpGet("device/infos")]
        [Produces("application/json")]
        [ProducesResponseType(typeof(Dto.Public.DeviceInfo[]), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status500InternalServerError)]
        public ActionResult<Dto.Public.DeviceInfo[]> GetDeviceInfos([FromQuery] string state, [FromQuery] string deviceName)
        {
            try
            {
                // This initial value only matters when no state is given, and in that case the
                // state filter is skipped anyway.
                ConnectionState cState = ConnectionState.Disconnected;
                // Parsing ignores case, so connected or CONNECTED both select Connected;
                // Enum.TryParse also accepts numeric strings.
                if ( !String.IsNullOrEmpty(state) && !Enum.TryParse(state, true, out cState) )
                {
                    return Problem($"Allowed states are: '{ConnectionState.Connected}', '{ConnectionState.Disconnected}'", HttpContext.Request.Path, StatusCodes.Status400BadRequest, "Invalid state");
                }
                // Both filters are combined with AND, and each is skipped when its query value is
                // empty; the name is matched against Description ignoring case. No matches gives
                // an empty array with 200.
                var result = _deviceService.GetAll(Interfaces.DeviceReadOptions.AllProperties)
                    .Where(x => (String.IsNullOrEmpty(state) || x.CurrentStates.ConnectionState == cState) &&
                        (String.IsNullOrEmpty(deviceName) || x.Description.Equals(deviceName, StringComparison.InvariantCultureIgnoreCase)))
                    .Select<Dal.Models.Device, Dto.Public.DeviceInfo>(x => _mapper.Map<Dto.Public.DeviceInfo>(x))
                    .ToArray();
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Cannot get state-list for <{state}>");
                return InternalServerProblem();
            }
        }
    }
}
