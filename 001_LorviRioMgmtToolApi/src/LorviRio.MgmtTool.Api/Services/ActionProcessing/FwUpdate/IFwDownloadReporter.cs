/*
 * Declares Init and a per-serial-number report of an FWFile download, with a start value and an
 * optional end.
 */
using LorviRio.MgmtTool.Api.Models;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate;

public interface IFwDownloadReporter
{
    void Init();
    void ReportDownload(string serialNr, FWFile fwFile, long start, long? end);
}
