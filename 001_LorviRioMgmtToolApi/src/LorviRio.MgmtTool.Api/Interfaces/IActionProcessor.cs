using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Interfaces;

/// <summary>
/// Responsible for execution of device actions.
/// </summary>
public interface IActionProcessor {
    /// <summary>
    /// Start the processing of a device action.
    /// </summary>
    /// <typeparam name="P">Payload of device action.</typeparam>
    /// <param name="cancellationToken">Only used internally.</param>
    /// <returns>Result collection of all processed devices.</returns>
    Task<List<ProcessorResult>> Start<P>(CancellationToken cancellationToken, P payloads, UserActionContext context);
    /// <summary>
    /// Timeout for the whole action, in milliseconds as the name says. The two flags below state
    /// whether the device must be online and whether it is reported busy during the action.
    /// </summary>
    int TotalTimeoutMilliseconds { get; }
    bool IsOnlineRequired { get; }
    bool IsBusyDuringAction { get; }
}
