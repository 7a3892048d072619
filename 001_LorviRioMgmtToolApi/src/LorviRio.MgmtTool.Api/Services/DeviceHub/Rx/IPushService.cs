/*
 * Exposes two Rx subjects, one for firmware download progress and one for firmware programming
 * events, that publishers push into and subscribers observe.
 */
using System.Reactive.Subjects;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate.Models;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.Rx;

public interface IPushService
{
    Subject<FwDownloadProgressEvent> FwDownloadingSubject { get; }
    Subject<FwProgrammingEvent> FwProgrammingSubject { get; }

}
