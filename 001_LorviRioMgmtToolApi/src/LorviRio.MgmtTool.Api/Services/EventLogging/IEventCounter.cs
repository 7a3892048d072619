/*
 * Declares adding, updating, deleting and summarising event-log counts, with the summary
 * optionally filtered by tenant ids.
 */
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Api.Dto;
namespace LorviRio.MgmtTool.Api.Services.EventLogging;

public interface IEventCounter
{

    Task<EventLogSummaryDto?> GetSummary(bool aquireReadLock = true, List<int>? tenantIds = null);
    Task Add(EventLog log);
    Task Update(bool reset = false);
    Task Delete(int[]? ids = null);
}
