/*
 * Serves the event-log screens over HTTP: paged listing, counting, single lookup, deletion,
 * read-acknowledge and CSV export. BuildEventLogQuery composes one IQueryable from the request's
 * date cursor, quick filters, tenant visibility and free-text search, then hands it to
 * AppendColumnFilters for per-column conditions. Page, count and filtered export all start from
 * that shared query, so a filter change there affects each of them alike. Deletions go through the
 * unit of work first and only then update the event counter.
 */
using AutoMapper;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Dto.Request;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Mappings.Csv;
using LorviRio.MgmtTool.Api.Services.EventLogging;
using LorviRio.MgmtTool.Dal;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Shared.Interfaces;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Controllers
{
    /// <summary>
    /// Requires an authenticated caller and is hidden from API explorer output; routes resolve
    /// under api/EventLog.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class EventLogController : MtBaseController
    {
        private readonly IMapper _mapper;
        private readonly ITenantService _tenantService;
        private readonly IUnitOfWork _unitOfWork;
        private readonly DeviceManagementConfig _deviceMgmtConfig;
        private readonly IEventLogger _eventLogger;
        private readonly IEventCounter _eventCounter;
        private readonly DataExportConfig _dataExportConfig;

        public EventLogController(IUnitOfWork unitOfWork, ITenantService tenantService, ILogger<EventLogController> logger, IMapper mapper, IEventLogger eventLogger, IEventCounter eventCounter, IOptionsMonitor<DataExportConfig> dataExportConfigOptions, IOptionsMonitor<DeviceManagementConfig> deviceMgmtConfigOptions) : base(logger)
        {
            _unitOfWork = unitOfWork;
            _tenantService = tenantService;
            _mapper = mapper;
            _eventLogger = eventLogger;
            _eventCounter = eventCounter;
            // CurrentValue is read once per controller instance, so a configuration change is seen
            // only by instances created after it.
            _deviceMgmtConfig = deviceMgmtConfigOptions.CurrentValue;
            _dataExportConfig = dataExportConfigOptions.CurrentValue;
        }

        /// <summary>
        /// Each active column filter becomes its own Where call, so separate column filters must
        /// all match. Conditions built from one filter are combined by QueryExpressionBuilder.
        /// </summary>
        IQueryable<EventLog> AppendColumnFilters(IQueryable<EventLog> sourceQuery, ColumnFilterDto[] columnFilters)
        {
            if (columnFilters != null && columnFilters.Any())
            {
                foreach (ColumnFilterDto filter in columnFilters)
                {
                    // Filters with no value or switched off add nothing, rather than matching
                    // everything or nothing.
                    if (String.IsNullOrEmpty(filter.FilterValue) || !filter.Active)
                        continue;
                    var queryFilters = new List<QueryFilter>();
                    var key = filter.Key;

                    // The trigger column is matched case-insensitively by name and carries its own
                    // JSON shape, so it bypasses the generic switch on filter.Type.
                    if (key.ToLower() == nameof(EventLog.Trigger).ToLower())
                    {
                        var filterValue = JsonConvert.DeserializeObject<TriggerOptionColumnFilterValueDto>(filter.FilterValue);
                        var filterPropValues = new List<int>();
                        // Each ticked trigger flag adds its enum value, so Automatic plus AllUsers
                        // yields a list filter over those two triggers.
                        if (filterValue.Automatic)
                            filterPropValues.Add((int)EventTrigger.Automatic);
                        if (filterValue.ScheduledTask)
                            filterPropValues.Add((int)EventTrigger.ScheduledTask);
                        if (filterValue.StateTransition)
                            filterPropValues.Add((int)EventTrigger.StateTransition);
                        if (filterValue.AllUsers)
                            filterPropValues.Add((int)EventTrigger.User);
                        if (filterPropValues.Any())
                            queryFilters.Add(new QueryFilter(key, QueryOperation.ListContaines, filterPropValues));

                        // Specific user names are added with OrElse aggregation, and only when
                        // AllUsers is off, since AllUsers already admits every user-triggered
                        // entry.
                        if (filterValue.UserNames?.Any() == true && !filterValue.AllUsers)
                            queryFilters.Add(new QueryFilter(nameof(EventLog.UserName), QueryOperation.ListContaines, filterValue.UserNames.ToList(), QueryAggregation.OrElse));
                    }
                    else
                    {
                        switch (filter.Type)
                        {
                            case ColumnFilterType.Text:
                                var textFilter = JsonConvert.DeserializeObject<TextColumnFilterValueDto>(filter.FilterValue);
                                // Keys containing a dot (nested properties) use a RegEx operation;
                                // plain keys use Contains.
                                queryFilters.Add(new QueryFilter(key, key.Contains(".") ? QueryOperation.RegEx : QueryOperation.Contains, textFilter.SearchTerm));
                                break;
                            case ColumnFilterType.DateRange:
                                var dateRangeFilter = JsonConvert.DeserializeObject<DateRangeColumnFilterValueDto>(filter.FilterValue);
                                // Both ends are inclusive: From is matched with >= and To with <=.
                                queryFilters.Add(new QueryFilter(key, QueryOperation.GreaterThanOrEqual, dateRangeFilter.From));
                                queryFilters.Add(new QueryFilter(key, QueryOperation.LessThanOrEqual, dateRangeFilter.To));
                                break;
                            case ColumnFilterType.DateRangeRelative:
                                var dateRangeRelative = JsonConvert.DeserializeObject<DateRangeRelativeColumnFilterValueDto>(filter.FilterValue);
                                DateTime from;
                                switch (dateRangeRelative.Range)
                                {
                                    // Today, RecentWeek and Yesterday are measured from the local
                                    // DateTime.Today, while the Dynamic case below is measured
                                    // from DateTime.UtcNow.
                                    case RelativeDateRange.Today:
                                        queryFilters.Add(new QueryFilter(key, QueryOperation.GreaterThanOrEqual, DateTime.Today));
                                        break;
                                    case RelativeDateRange.RecentWeek:
                                        queryFilters.Add(new QueryFilter(key, QueryOperation.GreaterThanOrEqual, DateTime.Today.AddDays(-7)));
                                        break;
                                    case RelativeDateRange.Yesterday:
                                        // Yesterday is the half-open span from midnight a day ago
                                        // up to, but not including, today's midnight.
                                        queryFilters.Add(new QueryFilter(key, QueryOperation.GreaterThanOrEqual, DateTime.Today.AddDays(-1)));
                                        queryFilters.Add(new QueryFilter(key, QueryOperation.LessThan, DateTime.Today));
                                        break;
                                    case RelativeDateRange.Dynamic:
                                        // A missing unit falls back to hours and a missing amount
                                        // to 1. With DynamicRange 3 and Hours, only entries from
                                        // the last three hours (UTC) match.
                                        switch (dateRangeRelative.DynamicRangeUnit ?? DynamicDateRangeUnit.Hours)
                                        {
                                            case DynamicDateRangeUnit.Hours:
                                                from = DateTime.UtcNow.AddHours(-(dateRangeRelative.DynamicRange ?? 1));
                                                break;
                                            case DynamicDateRangeUnit.Days:
                                                from = DateTime.UtcNow.AddDays(-(dateRangeRelative.DynamicRange ?? 1));
                                                break;
                                            case DynamicDateRangeUnit.Weeks:
                                                from = DateTime.UtcNow.AddDays(-(7 * dateRangeRelative.DynamicRange ?? 1));
                                                break;
                                            default:
                                                from = DateTime.UtcNow.AddHours(-(dateRangeRelative.DynamicRange ?? 1));
                                                break;
                                        }
                                        queryFilters.Add(new QueryFilter(key, QueryOperation.GreaterThanOrEqual, from));
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            case ColumnFilterType.Options:
                                var optionFilter = JsonConvert.DeserializeObject<OptionColumnFilterValueDto>(filter.FilterValue);
                                // Option ids are cast to int to match the enum-backed columns
                                // before the list-contains comparison.
                                queryFilters.Add(new QueryFilter(key, QueryOperation.ListContaines, optionFilter.Ids.Cast<int>().ToList()));
                                break;
                            default:
                                break;
                        }
                    }
                    if (queryFilters.Any())
                    {
                        Expression<Func<EventLog, bool>> filterExpression = QueryExpressionBuilder.GetExpression<EventLog>(queryFilters);
                        sourceQuery = sourceQuery.Where(filterExpression);
                    }
                }
            }
            return sourceQuery;
        }

        /// <summary>
        /// includeDeviceLogs is only a request; tenant restriction and free-text search force it
        /// on, because both read the related device logs.
        /// </summary>
        IQueryable<EventLog> BuildEventLogQuery(PageableRequestDto<DateTime?, EventLogListFilterDto> request, bool includeDeviceLogs = false)
        {
            var baseQuery = _unitOfWork.GetDbSetRaw<EventLog>();
            // LatestValue acts as a keyset cursor: only entries strictly older than it are
            // returned. A null cursor uses DateTime.MaxValue, which starts from the newest entry.
            // If the last page ended at 10:00, sending 10:00 yields the entries before 10:00.
            var executionDate = request.LatestValue.HasValue ? request.LatestValue : DateTime.MaxValue;
            var searchTerm = request.Filter?.SearchTerm?.ToLower();
            var unreadOnly = request.Filter?.UnreadOnly ?? false;

            // Each flag is true only for a non-empty list, so an empty or missing list leaves that
            // dimension unfiltered in the combined condition below.
            var filterEventResults = request.Filter?.EventResults?.Any() == true;
            var filterEventTriggers = request.Filter?.EventTriggers?.Any() == true;
            var filterUserActions = request.Filter?.UserActions?.Any() == true;


            IQueryable<EventLog> query = baseQuery.Where(el => el.ExecutionDate < executionDate);
            if (filterEventResults || filterEventTriggers || filterUserActions)
            {
                query = query.Where(el => (!filterEventResults || request.Filter.EventResults.Contains(el.Result)) && (!filterEventTriggers || request.Filter.EventTriggers.Contains(el.Trigger)) && (!filterUserActions || request.Filter.UserActions.Contains(el.UserAction)));
            }

            // Without organization management, an event log is visible only if one of its device
            // logs belongs to a visible tenant. Event logs with no device logs are therefore
            // excluded.
            if (!_tenantService.OrganizationManagement)
            {
                //only include event-logs from permitted tenants:
                includeDeviceLogs = true;
                var permittedTenantIds = _tenantService.VisibleTenantIds;
                query = query.Where(el => el.DeviceLogs.Any(t => permittedTenantIds.Contains(t.TenantId)));
            }


            if (!String.IsNullOrEmpty(searchTerm))
            {
                //search in related device-logs ...
                includeDeviceLogs = true;

                // The lower-cased term is matched against device serial number, IP address and
                // description, and against the event's target and user name.
                query = query.Where(el => el.DeviceLogs.Any(d => d.SerialNumber.ToLower().Contains(searchTerm) || d.IpAddress.ToLower().Contains(searchTerm) || d.Description.ToLower().Contains(searchTerm)) || el.Target.ToLower().Contains(searchTerm) || el.UserName.ToLower().Contains(searchTerm));
            }

            if (unreadOnly)
            {
                query = query.Where(el => !el.ReadAcknowledge);
            }

            // Column filters are applied last, on top of all the conditions above.
            query = AppendColumnFilters(query, request?.ColumnFilters);

            if (includeDeviceLogs)
            {
                // Device logs are only loaded when required, so plain paging does not pull related
                // rows.
                query = query.Include(e => e.DeviceLogs);
            }

            return query;
        }

        /// <summary>
        /// Returns the newest PageSize entries older than the cursor. The client passes the oldest
        /// ExecutionDate it received as the next LatestValue.
        /// </summary>
        [HttpPost("page")]
        public async Task<ActionResult<EventLogDto[]>> GetEventLogPage([FromBody] PageableRequestDto<DateTime?, EventLogListFilterDto> request)
        {
            var query = BuildEventLogQuery(request);

            var evetLogs = await query.OrderByDescending(x => x.ExecutionDate).Take(request.PageSize).ToListAsync();
            var response = _mapper.Map<EventLogDto[]>(evetLogs);
            return Ok(response);
        }

        /// <summary>
        /// Applies the same query as the page endpoint, ignoring PageSize. The unread query flag
        /// adds an unacknowledged-only condition on top of Filter.UnreadOnly.
        /// </summary>
        [HttpPost("count")]
        public async Task<ActionResult<int>> GetEventLogItemsCount([FromBody] PageableRequestDto<DateTime?, EventLogListFilterDto> request, [FromQuery] bool unread)
        {
            var query = BuildEventLogQuery(request);
            if (unread)
                query = query.Where(e => !e.ReadAcknowledge);

            int response = await query.CountAsync();
            return Ok(response);
        }

        [HttpGet("{id}")]
        [ProducesResponseType(typeof(EventLogDto), 200)]
        public async Task<IActionResult> GetById(int id)
        {
            EventLog entity;
            var eventLogRepo = _unitOfWork.GetRepository<EventLog>();
            // With organization management every device log is loaded. Otherwise a filtered
            // include loads only device logs of visible tenants.
            if (_tenantService.OrganizationManagement)
            {
                entity = await eventLogRepo.GetByIdAsync(id, src =>
                {
                    return src.Include(e => e.DeviceLogs);
                }, disableChangeTracking: false);
            }
            else
            {
                var permittedTenantIds = _tenantService.VisibleTenantIds;
                entity = await eventLogRepo.GetByIdAsync(id, src =>
                {
                    return src.Include(e => e.DeviceLogs.Where(dl => permittedTenantIds.Contains(dl.TenantId)));
                }, disableChangeTracking: false);
                // An event log with no visible device log is mapped as if no record was found, so
                // its existence is not revealed to this caller.
                if (entity != null && entity.DeviceLogs?.Any() != true)
                    entity = null;
            }
            var response = _mapper.Map<EventLogDto>(entity);
            return Ok(response);
        }

        [HttpDelete("{id}")]
        [ProducesResponseType(200)]
        public async Task<IActionResult> Delete(int id)
        {
            try
            {
                _logger.LogInformation("Deleting event-log <{id}> ...", id);
                var repo = _unitOfWork.GetRepository<EventLog>();

                // DeleteWhere only marks the row; nothing is removed until SaveChangesAsync runs.
                repo.DeleteWhere(eventLog => eventLog.Id == id);
                var deletedEntriesCount = await _unitOfWork.SaveChangesAsync();
                // The counter is only adjusted when the save reports affected rows, so deleting an
                // unknown id leaves the counter untouched.
                if (deletedEntriesCount > 0)
                {
                    // Collection expression: a single-element array holding this id.
                    await _eventCounter.Delete([id]);
                }
                _logger.LogInformation("Event-log <{id}> deleted", id);
                return Ok();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Deleting event-log <{id}> failed", id);
                return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
            }
        }

        [HttpDelete("bulk")]
        [ProducesResponseType(200)]
        public async Task<IActionResult> DeleteBulk([FromQuery(Name = "id")] int[] ids)
        {
            try
            {
                // The ids are joined with commas for the log, so ids 3, 5 and 9 appear as "3,5,9".
                _logger.LogInformation("Deleting {length} event-logs <{ids}> ...", ids.Length, string.Join(",", ids));
                var repo = _unitOfWork.GetRepository<EventLog>();

                // One predicate covers all ids; ids that no longer exist are simply not matched.
                repo.DeleteWhere(eventLog => ids.Contains(eventLog.Id));
                var deletedEntriesCount = await _unitOfWork.SaveChangesAsync();
                if (deletedEntriesCount > 0)
                {
                    // The full requested id array goes to the counter, including ids that may not
                    // have matched a row.
                    await _eventCounter.Delete(ids);
                }
                return Ok();

            }
            catch (Exception e)
            {
                _logger.LogError(e, "Bulk-Deleting {length} event-logs <{ids}> failed" , ids.Length, string.Join(",", ids));
                return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
            }
        }

        [HttpPost("readack", Name = "SetEventLogReadAck")]
        public async Task<IActionResult> SetReadAck([FromBody] EventLogReadAckDto readAckDto)
        {
            try
            {
                // A null id list is logged as a count of 0; the call still goes to the event
                // logger.
                _logger.LogDebug("Setting read-acknowledge to {ack} for {length} event-logs items ...", readAckDto.ReadAcknowledge, readAckDto.Ids?.Count() ?? 0);
                // Updating the flag and any related bookkeeping is left to the event logger.
                await _eventLogger.SetReadAck(readAckDto.Ids, readAckDto.ReadAcknowledge);
                return Ok();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Setting read-acknowledge failed");
                return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
            }
        }

        [HttpDelete("clear")]
        public async Task<ActionResult<int>> ClearEventLog()
        {
            try
            {
                _logger.LogInformation("Clearing all items from event-log...");
                // The total is read before deleting, so the returned number is the count that
                // existed before the clear.
                var itemsCount = (await _eventCounter.GetSummary(true)).TotalCount;
                var repo = _unitOfWork.GetRepository<EventLog>();
                // A null argument is passed to request a bulk delete with no restricting
                // condition.
                await repo.DeleteBulkAsync(null);
                await _unitOfWork.SaveChangesAsync();
                // The counter is refreshed after the save so its totals reflect the emptied table.
                await _eventCounter.Update();
                _logger.LogInformation("{itemsCount} event-log items deleted.", itemsCount);
                return Ok(itemsCount);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to clear event-log");
                return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
            }
        }

        [HttpPost("export")]
        public async Task<IActionResult> Export([FromBody] EventLogExportFilterDto filter)
        {
            try
            {
                // A non-empty id list takes precedence: the list filters are then skipped and only
                // the chosen entries are exported.
                bool exportSelectedItemsOnly = filter.Ids?.Any() == true;

                // For the filtered path the cursor stays null, so there is no date cutoff, and
                // PageSize is int.MaxValue; device logs are always loaded because the CSV is built
                // from them.
                IQueryable<EventLog> query = !exportSelectedItemsOnly ?
                    BuildEventLogQuery(new PageableRequestDto<DateTime?, EventLogListFilterDto>()
                    {
                        Filter = filter,
                        PageSize = int.MaxValue
                    }, includeDeviceLogs: true) :
                    _unitOfWork.GetDbSetRaw<EventLog>().Where(e => filter.Ids.Contains(e.Id)).Include(e => e.DeviceLogs);

                // The id path bypasses BuildEventLogQuery, so the tenant restriction must be
                // reapplied here.
                if (exportSelectedItemsOnly && !_tenantService.OrganizationManagement)
                {
                    //only include event-logs from permitted tenants:
                    var permittedTenantIds = _tenantService.VisibleTenantIds;
                    query = query.Where(el => el.DeviceLogs.Any(t => permittedTenantIds.Contains(t.TenantId)));
                }

                // Column filters come from the export filter and apply to both paths.
                query = AppendColumnFilters(query, filter?.ColumnFilters);

                var logItems = await query.OrderByDescending(e => e.ExecutionDate).ToListAsync();

                // CSV rows are device logs, not event logs: an event log with three device logs
                // yields three rows, and one with none yields no row.
                var deviceLogItems = logItems.SelectMany(el => el.DeviceLogs).ToList();
                var stream = new MemoryStream();
                _logger.LogDebug("Export <{count}> event-log items as csv", deviceLogItems?.Count());


                // The invariant culture keeps numbers and dates culture-neutral; only the
                // delimiter comes from configuration.
                var csvConfig = new CsvConfiguration(CultureInfo.InvariantCulture) { Delimiter = _dataExportConfig.CSVDelimiter };
                byte[] fileBytes;
                using (var writer = new StreamWriter(stream, Encoding.UTF8))
                using (var csv = new CsvWriter(writer, csvConfig, leaveOpen: false))
                {
                    // EventLogMapping decides which device-log properties become columns and in
                    // what order.
                    csv.Context.RegisterClassMap<EventLogMapping>();
                    csv.WriteRecords(deviceLogItems);
                    // Both the CSV writer and the StreamWriter buffer text, so both are flushed
                    // before the bytes are copied. Without this the file would be cut short.
                    csv.Flush();
                    writer.Flush();
                    stream.Position = 0;
                    // The bytes are taken inside the using block, before the writers dispose the
                    // underlying stream.
                    fileBytes = stream.ToArray();
                }

                // The file name carries the local export time formatted by DateTimeHelper.
                var filename = "eventlog_export_" + DateTimeHelper.ToString(DateTime.Now) + ".csv";

                // The generic binary content type with a file name makes the response a download.
                return File(fileBytes, "application/octet-stream", filename);
            }
            catch (Exception e)
            {
                // Any failure, from the query to the CSV writing, is logged and reported as an
                // unexpected-error response instead of a partial file.
                _logger.LogError(e, "Unexptected error exporting event-log");
                return BadRequest(CreateApiResponse(ApiResponseCode.UnexpectedError));
            }
        }
    }
}
