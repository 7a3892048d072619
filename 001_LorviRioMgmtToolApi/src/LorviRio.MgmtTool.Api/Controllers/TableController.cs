/*
 * Stores saved column filters per table key, along with the filter each user has chosen for a
 * table. Filters with a name are returned to every user, while filters with an empty name are
 * returned only to the user whose id they carry, and only that user may overwrite or delete them.
 * Every action reads the caller's id from the NameIdentifier claim, works through repositories
 * from one unit of work, and commits with a single SaveChangesAsync. Any exception is logged and
 * answered with status 500 and the UnexpectedError code.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Models;
using System.Security.Claims;

namespace LorviRio.MgmtTool.Api.Controllers;

/// <summary>
///     Manages persisting column filter choices in every table for specific users
/// </summary>
[Route("api/[controller]")]
[Authorize]
[ApiExplorerSettings(IgnoreApi = true)]
public class TableController : MtBaseController
{
    private readonly IMapper _mapper;
    private readonly IUnitOfWork _unitOfWork;

    #region Constructor
    /// <summary>
    ///     Constructor with dependency injection
    /// </summary>
    public TableController(IUnitOfWork unitOfWork, ILogger<TableController> logger, IMapper mapper)
        : base(logger)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }
    #endregion Constructor

    #region Private Methods
    /// <summary>
    /// A missing claim or a claim that is not a Guid makes Guid.Parse throw. Every action calls
    /// this inside its try block, so the caller gets a 500.
    /// </summary>
    private Guid UserId() => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
    #endregion Private Methods

    #region GET
    /// <summary>
    ///     Get all table settings with the filters visible to the current user
    /// </summary>
    [HttpGet("all")]
    public async Task<ActionResult<TableSettingDto[]>> GetAllSettings()
    {
      try
      {
        Guid userId = UserId();

        IGenericRepository<TableSetting> tableSettingRepo = _unitOfWork.GetRepository<TableSetting>();
        // The filtered Include keeps named filters plus the caller's own unnamed filters, so
        // unnamed filters owned by other users are left out of the result.
        ICollection<TableSetting> tableSettings = await tableSettingRepo.GetAllAsync(
          true,
          include: source => source.Include(ts => ts.TableFilters.Where(f => !string.IsNullOrEmpty(f.Name) || f.ApplicationUserId.HasValue && f.ApplicationUserId.Value == userId)),
          false
        );

        TableSettingDto[] tableSettingDtos = _mapper.Map<TableSettingDto[]>(tableSettings);

        IGenericRepository<TableSettingUser> tableSettingUserRepo = _unitOfWork.GetRepository<TableSettingUser>();

        // Loads all of the caller's selection rows for every table in one query. The loops below
        // then match them in memory instead of running a query per filter.
        ICollection<TableSettingUser> tableSettingUsers = await tableSettingUserRepo.FindAllAsync(tsu => tsu.ApplicationUserId == userId, false);

        foreach (TableSettingDto ts in tableSettingDtos)
        {
          foreach (TableFilterDto tableFilter in ts.TableFilters)
          {
            // A filter is flagged only when a selection row names both this filter and this
            // setting. The break ends the search at the first match, so at most one filter per
            // setting is flagged active.
            if (tableSettingUsers.Any(uts => uts.TableFilterId == tableFilter.Id && ts.Id == uts.TableSettingId))
            {
              tableFilter.IsActive = true;

              break;
            }
          }
        }

        return Ok(tableSettingDtos);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Loading userspecific table-settings failed");
        return StatusCode(500, CreateApiResponse(ApiResponseCode.UnexpectedError));
      }
    }
    #endregion GET

    #region POST
    /// <summary>
    ///     Persist a table-column filter
    /// </summary>
    [HttpPost("filter/{tableKey}")]
    public async Task<ActionResult<TableFilterDto>> PersistTableFilter([FromRoute] string tableKey, [FromBody] TableFilterDto tableFilterDto)
    {
      try
      {
        Guid userId = UserId();

        TableFilter tableFilter = _mapper.Map<TableFilter>(tableFilterDto);
        // The caller becomes the owner of every filter saved through this action, including named
        // ones.
        tableFilter.ApplicationUserId = userId;

        IGenericRepository<TableFilter> tableFilterRepo = _unitOfWork.GetRepository<TableFilter>();
        IGenericRepository<TableSetting> tableSettingRepo = _unitOfWork.GetRepository<TableSetting>();

        // TableFilters is loaded so the match below and the Add run against the setting's existing
        // collection.
        TableSetting? tableSetting = await tableSettingRepo.FindAsync(s => s.TableKey == tableKey, false, include: source => source.Include(s => s.TableFilters));

        if (tableSetting is null)
        {
          // For an unknown table key, a new setting is created with this filter as its only
          // member, and inserting the setting brings the filter along with it.
          tableSetting = new TableSetting
          {
            TableKey = tableKey,
            TableFilters = new HashSet<TableFilter> { tableFilter }
          };

          tableSettingRepo.Insert(tableSetting);
        }
        else
        {
          // With an Id, the match is by Id alone. Without one, a stored named filter matches on
          // name regardless of owner, and an unnamed one matches only if the caller owns it. For
          // example, saving "Open" without an Id overwrites this table's existing "Open" filter.
          TableFilter? persistedFilter = tableFilterDto.Id.HasValue ? tableSetting.TableFilters.FirstOrDefault(f => f.Id == tableFilterDto.Id)
            : tableSetting.TableFilters.FirstOrDefault(f =>
            {
                if (!string.IsNullOrEmpty(f.Name))
                  return f.Name == tableFilterDto.Name;

                return f.Name ==  tableFilterDto.Name && f.ApplicationUserId == userId;
            });

          // This can only be reached through the Id path, because the name path already requires
          // ownership for unnamed filters.
          if (persistedFilter is not null && string.IsNullOrEmpty(persistedFilter.Name) && persistedFilter.ApplicationUserId != userId)
            return Forbid();

          if (persistedFilter is null)
          {
            // Attaching as Added marks the filter for insertion on save, and adding it to the
            // collection links it to this setting.
            tableFilterRepo.Attach(tableFilter, EntityState.Added);
            tableSetting.TableFilters.Add(tableFilter);
          }
          else
          {
            // Only the name and the JSON are copied, so the owner of an existing filter is kept.
            persistedFilter.Name = tableFilter.Name;
            persistedFilter.ColumnFilterJson = tableFilter.ColumnFilterJson;
            // Copying the stored Id back gives the response the Id of the updated row, even though
            // tableFilter itself is never saved.
            tableFilter.Id = persistedFilter.Id;
          }
        }

        await _unitOfWork.SaveChangesAsync();

        return Ok(_mapper.Map<TableFilterDto>(tableFilter));
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Persisting the following table-filter for table {tableKey} failed: {@tableFilter}", tableKey, tableFilterDto);
        return StatusCode(500, CreateApiResponse(ApiResponseCode.UnexpectedError));
      }
    }

    /// <summary>
    ///     Persist a table-filter-selection
    /// </summary>
    [HttpPost("filter-selection/{tableKey}")]
    public async Task<ActionResult<bool>> PersistTableFilterSelection([FromRoute]string tableKey, [FromBody]TableFilterOptionDto filterOptionDto)
    {
      try
      {
        Guid                         userId    = UserId();
        IGenericRepository<TableSetting> tableSettingRepo = _unitOfWork.GetRepository<TableSetting>();
        TableSetting?                    tableSetting     = await tableSettingRepo.FindAsync(s => s.TableKey == tableKey, true);

        IGenericRepository<TableSettingUser> tableSettingUserRepo = _unitOfWork.GetRepository<TableSettingUser>();
        // At most one selection row per user and table is expected. An existing row is updated in
        // place, otherwise a new one is inserted.
        TableSettingUser? tableSettingUser = await tableSettingUserRepo.FindAsync(e => e.ApplicationUserId == userId && e.TableSettingId == tableSetting.Id, false);

        if (tableSettingUser is not null)
        {
          tableSettingUser.TableFilterId = filterOptionDto.Id;
        }
        else
        {
          tableSettingUserRepo.Insert(new TableSettingUser
          {
            ApplicationUserId = userId,
            TableSettingId    = tableSetting.Id,
            TableFilterId     = filterOptionDto.Id
          });
        }

        await _unitOfWork.SaveChangesAsync();

        return Ok(true);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Updating filter-selection for table {tableKey} failed. Filter-selection used: {@filterOptionDto}", tableKey, filterOptionDto);
        return StatusCode(500, CreateApiResponse(ApiResponseCode.UnexpectedError));
      }
    }
    #endregion POST

    #region DELETE
    /// <summary>
    ///     Delete a table-column filter
    /// </summary>
    [HttpDelete("filter/{id}")]
    public async Task<ActionResult<bool>> DeleteTableFilter([FromRoute] int id)
    {
      try
      {
        IGenericRepository<TableSettingUser> tableSettingUserRepo = _unitOfWork.GetRepository<TableSettingUser>();
        // The count covers every user's selection, so a filter chosen by anyone is refused with
        // 400 and TableFilterInUse.
        bool isFilterInUse = await tableSettingUserRepo.CountAsync(tsu => tsu.TableFilterId == id) > 0;

        if (isFilterInUse)
        {
          _logger.LogInformation("Attempting to delete table-filter {id} which is currently in use", id);
          return BadRequest(CreateApiResponse(ApiResponseCode.TableFilterInUse));
        }

        IGenericRepository<TableFilter> tableFilterRepo = _unitOfWork.GetRepository<TableFilter>();
        Guid userId = UserId();
        TableFilter? existingFilter = await tableFilterRepo.FindAsync(f => f.Id == id, true);

        // Only other users' unnamed filters are forbidden. A filter that is not found passes this
        // check, and its id goes to DeleteAsync unchanged.
        if (existingFilter is not null && string.IsNullOrEmpty(existingFilter.Name) && existingFilter.ApplicationUserId != userId)
          return Forbid();

        await tableFilterRepo.DeleteAsync(id);
        await _unitOfWork.SaveChangesAsync();

        return Ok(true);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Deleting table-filter with id {id} failed", id);
        return StatusCode(500, CreateApiResponse(ApiResponseCode.UnexpectedError));
      }
    }
    #endregion DELETE
}
