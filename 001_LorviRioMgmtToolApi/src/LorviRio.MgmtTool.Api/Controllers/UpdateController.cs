/*
 * Returns the available update version to authorized callers, mapping the update service's result
 * to a DTO.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Interfaces;

namespace LorviRio.MgmtTool.Api.Controllers;

[Route("api/[controller]")]
[Authorize]
[ApiExplorerSettings(IgnoreApi = true)]
public class UpdateController : MtBaseController
{

    private readonly IUpdateService _updateService;
    private readonly IMapper _mapper;

    public UpdateController(ILogger<UpdateController> logger, IUpdateService updateService, IMapper mapper) : base(logger)
    {
        this._updateService = updateService;
        this._mapper = mapper;
    }

    // GET api/update/getversion
    [HttpGet("getversion")]
    public ActionResult<UpdateInfoDto> GetVersion()
    {
        var version = _updateService.GetAvailableVersion();

        // A null version from the update service yields 204 No Content rather than an empty 200
        // body.
        if (version == null)
        {
            return NoContent();
        }

        // AutoMapper converts the version object into UpdateInfoDto, so a map for this type pair
        // must be configured.
        var updateInfoDto = _mapper.Map<UpdateInfoDto>(version);

        return Ok(updateInfoDto);
    }
}
