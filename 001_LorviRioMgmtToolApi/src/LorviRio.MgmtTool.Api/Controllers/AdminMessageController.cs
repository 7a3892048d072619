/*
 * Serves the admin-message API under api/AdminMessage to authenticated callers: it lists messages
 * with their tags, creates a message, and switches a message's active flag. Each write is saved
 * through the unit of work first. Only then does it go to the admin-message delegator with the
 * current HttpContext, so the delegator learns of state that is already stored. Creation maps the
 * DTO, links tags by id, and answers any exception with an UnexpectedError bad request. A state
 * change answers 404 for an unknown id.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Controllers;

/// <summary>
/// Admin-messages shown on CB devices: list, create, activate/deactivate (sending is done by the AdminMessageDelegator)
/// </summary>
[Route("api/[controller]")]
[Authorize]
[ApiExplorerSettings(IgnoreApi = true)]
public class AdminMessageController : MtBaseController
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly IAdminMessageDelegator _adminMessageDelegator;

    public AdminMessageController(ILogger<AdminMessageController> logger, IUnitOfWork unitOfWork, IMapper mapper, IAdminMessageDelegator adminMessageDelegator)
        : base(logger)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _adminMessageDelegator = adminMessageDelegator;
    }

    [HttpGet]
    public async Task<ActionResult<AdminMessageDto[]>> GetAll()
    {
        // Loads the tag links and their tags so the mapper can fill the DTO's tags; sorting newest
        // first happens in memory after loading.
        var messages = await _unitOfWork.GetRepository<AdminMessage>().GetAllAsync(true, src => src.Include(m => m.AdminMessageTags).ThenInclude(t => t.Tag));
        return Ok(_mapper.Map<AdminMessageDto[]>(messages.OrderByDescending(m => m.CreatedAt)));
    }

    [HttpPost]
    public async Task<ActionResult<AdminMessageDto>> Create([FromBody] AdminMessageDto dto)
    {
        try
        {
            var message = _mapper.Map<AdminMessage>(dto);
            // Zero discards any id the client sent, so the store generates the key on save.
            message.Id = 0;
            foreach (var tag in dto.Tags ?? [])
            {
                message.AdminMessageTags.Add(new AdminMessageTag { TagId = tag.Id });
            }
            _unitOfWork.GetRepository<AdminMessage>().Insert(message);
            await _unitOfWork.SaveChangesAsync();
            _logger.LogInformation("Admin-message <{id}> created", message.Id);

            // Only an active new message goes to the delegator; an inactive one is just stored.
            if (message.Active)
            {
                _adminMessageDelegator.SetMessageState(message.Id, true, HttpContext);
            }
            return Ok(_mapper.Map<AdminMessageDto>(message));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Creating admin-message failed");
            return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
        }
    }

    [HttpPut("{id}/state")]
    public async Task<IActionResult> SetState(int id, [FromQuery] bool active)
    {
        var message = await _unitOfWork.GetRepository<AdminMessage>().GetByIdAsync(id);
        if (message == null)
        {
            return NotFound();
        }

        message.Active = active;
        await _unitOfWork.SaveChangesAsync();
        _logger.LogInformation("Admin-message <{id}> {state}", id, active ? "activated" : "deactivated");

        _adminMessageDelegator.SetMessageState(id, active, HttpContext);
        return Ok();
    }
}
