using System.Reactive.Subjects;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate.Models;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.Rx;

/// <summary>
/// Streams of the progress pushed by devices (firmware download and programming)
/// </summary>
public class PushService : IPushService
{
    public Subject<FwDownloadProgressEvent> FwDownloadingSubject { get; } = new();
    public Subject<FwProgrammingEvent> FwProgrammingSubject { get; } = new();
}
