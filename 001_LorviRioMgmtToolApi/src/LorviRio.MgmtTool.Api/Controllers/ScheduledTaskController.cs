/*
 * Serves authorized create, read, update and delete endpoints for scheduled tasks, hidden from the
 * API explorer. Data goes through repositories from the unit of work and is committed with
 * SaveChangesAsync, and the task planner is also told to add, update or remove the affected task
 * ids. A password is kept only for tasks whose Interval is LocalAdmin, encrypted by the crypto
 * service; otherwise it is nulled. Reads map entities to ScheduledTaskDto with AutoMapper, with
 * tags loaded together with each task.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.OpenApi.Extensions;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Shared.Interfaces;
using LorviRio.MgmtTool.Shared.Interfaces;

namespace LorviRio.MgmtTool.Api.Controllers
{
    [Route("api/[controller]"), Authorize, ApiExplorerSettings(IgnoreApi = true)]
    public class ScheduledTaskController : MtBaseController
    {
        private readonly IMapper _mapper;
        private readonly IUnitOfWork _unitOfWork;
        private readonly ITenantService _tenantService;
        private readonly ITaskPlanner _taskPlanner;
        private readonly ICryptoService _cryptoService;

        public ScheduledTaskController(
            IMapper mapper,
            IUnitOfWork unitOfWork,
            ITenantService tenantService,
            ITaskPlanner taskPlanner,
            ICryptoService cryptoService,
            ILogger<ScheduledTaskController> logger
        ) : base(logger)
        {
            _mapper = mapper;
            _unitOfWork = unitOfWork;
            _tenantService = tenantService;
            _taskPlanner = taskPlanner;
            _cryptoService = cryptoService;
        }

        [HttpGet, ProducesResponseType(typeof(ICollection<ScheduledTaskDto>), 200)]
        public async Task<IActionResult> Get()
        {
            // A task is listed when tenant filtering is off, when the caller has organization
            // management, or when its TenantId is one of the visible tenant ids. Tags are loaded
            // through ScheduledTaskTags so the mapper can fill them.
            var tasks = (await _unitOfWork.GetRepository<ScheduledTask>().FindAllAsync(
                t => !_tenantService.ApplyTenantFilter || _tenantService.OrganizationManagement || _tenantService.VisibleTenantIds.Contains(t.TenantId),
                true,
                src => src.Include(a => a.ScheduledTaskTags).ThenInclude(a => a.Tag))).ToArray();
            var scheduledTasks = _mapper.Map<ScheduledTaskDto[]>(tasks);
            // Collects each distinct template id that is referenced; for example, tasks
            // referencing 3, 3, none and 5 give 3 and 5.
            IEnumerable<int?> templateIds = scheduledTasks
                .Where(st => st.SettingsTemplateId.HasValue)
                .Select(st => st.SettingsTemplateId)
                .Distinct();

            // The template query is skipped when no task references a template.
            if (templateIds.Any())
            {
                var templates = await _unitOfWork.GetRepository<SettingsTemplate>()
                    .FindAllAsync(t => templateIds.Contains(t.Id), false);

                foreach (var scheduledTask in scheduledTasks)
                {
                    // Matches each task to its template by id. Tasks without a match keep whatever
                    // SettingsTemplateName the mapping gave them.
                    var template = scheduledTask.SettingsTemplateId.HasValue ? templates.FirstOrDefault(t => t.Id == scheduledTask.SettingsTemplateId.Value) : null;
                    if (template != null)
                    {
                        scheduledTask.SettingsTemplateName = template.Name;
                    }
                }

            }
            return Ok(scheduledTasks);
        }

        [HttpGet("{id}"), ProducesResponseType(typeof(ScheduledTaskDto), 200)]
        public async Task<IActionResult> Get(long id)
        {
            try
            {
                var task = await _unitOfWork.GetRepository<ScheduledTask>().GetByIdAsync(id, s => s.Include(a => a.ScheduledTaskTags).ThenInclude(a => a.Tag));
                // An unknown id answers 404, using the TemplateNotFound response code.
                if (task == null)
                {
                    _logger.LogError($"Task <{id}> not found.");
                    return NotFound(CreateApiResponse(ApiResponseCode.TemplateNotFound));
                }
                return Ok(_mapper.Map<ScheduledTaskDto>(task));
            }
            catch (Exception ex)
            {
                // Any exception while loading or mapping becomes a 400 with UnexpectedError.
                _logger.LogError(ex, $"Error reading ScheduledTask <{id}> .");
                return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
            }
        }

        [HttpPost, ProducesResponseType(201)]
        public async Task<IActionResult> Create([FromBody] ScheduledTaskDto task)
        {
            try
            {
                // A template-applying task without a template id is rejected before anything is
                // inserted.
                if (task.Action == TaskAction.ApplySettingsTemplate)
                {
                    if (!task.SettingsTemplateId.HasValue)
                    {
                        return BadRequest(CreateApiResponse(ApiResponseCode.TemplateRequired));
                    }
                }

                var insertRepo = _unitOfWork.GetRepository<ScheduledTask>();
                var newTask = insertRepo.Insert(_mapper.Map<ScheduledTask>(task));

                // Links the new task to each tag in the DTO by tag id. A null Tags list throws
                // here and ends in the 400 below.
                newTask.UpdateTags(task.Tags.Select(t => new ScheduledTaskTag()
                {
                    ScheduledTaskId = newTask.Id,
                    TagId = t.Id,
                }));

                // The password is stored encrypted only for a LocalAdmin task with a non-empty
                // password. Every other case stores null, so other intervals never carry one.
                var isLocalAdmin = (task.Interval == TaskInterval.LocalAdmin);
                if (isLocalAdmin && !string.IsNullOrEmpty(task.Password))
                {
                    newTask.Password = _cryptoService.Encrypt(task.Password);
                }
                else
                {
                    newTask.Password = null;
                }

                var result = await _unitOfWork.SaveChangesAsync();
                // The planner is told about the task only when the save wrote at least one row.
                if (result > 0)
                {
                    await _taskPlanner.AddOrUpdateTask(newTask.Id, true);
                }

                // Answers 201 with a location pointing at Get(id) and the saved task as the body.
                return CreatedAtAction(nameof(Get), new { id = newTask.Id }, _mapper.Map<ScheduledTaskDto>(newTask));
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error creating ScheduledTask.");
                return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
            }
        }

        [HttpPut("{id}"), ProducesResponseType(200)]
        public async Task<ActionResult<ScheduledTaskDto>> Update(long id, [FromBody] ScheduledTaskDto dto)
        {
            bool isLocalAdmin;
            ScheduledTask? task;
            try
            {
                var repo = _unitOfWork.GetRepository<ScheduledTask>();
                task = await repo.GetByIdAsync(id);
                // Copies the DTO onto the loaded entity, so the Interval checked below is the one
                // from the request.
                _mapper.Map(dto, task);

                // Example of the password rules: on a LocalAdmin task a non-empty password
                // replaces the stored one, and an empty one keeps it. IsClientPasswordReset, or
                // any interval other than LocalAdmin, clears it, even when a new password was
                // sent.
                isLocalAdmin = (task.Interval == TaskInterval.LocalAdmin);
                if (isLocalAdmin && !string.IsNullOrEmpty(dto.Password))
                {
                    task.Password = _cryptoService.Encrypt(dto.Password);
                }

                if (dto.IsClientPasswordReset || !isLocalAdmin)
                {
                    task.Password = null;
                }

                var updatedTask = repo.Update(task, id);
                // Reloads the ScheduledTaskTags collection before UpdateTags replaces the links
                // with the tags listed in the DTO.
                repo.ReloadCollectionProperty(updatedTask, nameof(ScheduledTask.ScheduledTaskTags));

                updatedTask.UpdateTags(dto.Tags.Select(t => new ScheduledTaskTag()
                {
                    ScheduledTaskId = updatedTask.Id,
                    TagId = t.Id,
                }));

                if (updatedTask is not null)
                {
                    // Changes are saved before the planner reschedules the task under the route
                    // id.
                    await _unitOfWork.SaveChangesAsync();
                    await _taskPlanner.AddOrUpdateTask(id, true);
                    return Ok(_mapper.Map<ScheduledTaskDto>(updatedTask));
                }

                return BadRequest();
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error updating ScheduledTask <{id}> .");
                return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
            }
        }

        [HttpDelete("{id}"), ProducesResponseType(200)]
        public async Task<IActionResult> DeleteScheduledTask(long id)
        {
            try
            {
                var repo = _unitOfWork.GetRepository<ScheduledTask>();
                // The row is deleted and saved before the planner drops the task. Any exception
                // answers 404 with UnexpectedError.
                await repo.DeleteAsync(id);
                await _unitOfWork.SaveChangesAsync();

                _taskPlanner.RemoveTask(id);

                return Ok();
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error deleting Task <{id}>.");
                return NotFound(CreateApiResponse(ApiResponseCode.UnexpectedError));
            }
        }

        [HttpDelete("bulk"), ProducesResponseType(200)]
        public async Task<IActionResult> DeleteScheduledTasks([FromQuery(Name = "id")] long[]? ids)
        {
            // Ids come from repeated query parameters, so "?id=4&id=9" binds to [4, 9]. With no id
            // parameter the array is null and the request is refused.
            if (ids is null)
            {
                _logger.LogError($"No task ids given to delete");
                return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
            }

            // Holds the id being deleted when an error happens, so the log can name it. It stays
            // -1 if the failure comes before the loop starts.
            long lastId = -1;
            try
            {
                var repo = _unitOfWork.GetRepository<ScheduledTask>();
                foreach (var id in ids)
                {
                    lastId = id;
                    await repo.DeleteAsync(id);
                    // Planner entries are removed one id at a time as the loop runs. The deletions
                    // themselves are committed together by the single SaveChangesAsync after the
                    // loop.
                    _taskPlanner.RemoveTask(id);
                }
                await _unitOfWork.SaveChangesAsync();

                return Ok();
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error deleting <{ids.Length}> ScheduledTasks. Last ID: <{lastId}> of <{string.Join(',', ids)}>");
                return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
            }
        }
    }
}
