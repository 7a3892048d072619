/*
 * Collects log files from a list of devices under one action id and returns a result list; the
 * archive path for that action id is looked up separately.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Interfaces;

public interface ILogfileService {
    void Init(CancellationToken cancellationToken);

    Task<List<ProcessorResult>> GetLogfiles(CancellationToken totalCancellationToken, string actionId, List<Device> devices);

    string GetDownloadedLogArchivePath(string actionId);
}
