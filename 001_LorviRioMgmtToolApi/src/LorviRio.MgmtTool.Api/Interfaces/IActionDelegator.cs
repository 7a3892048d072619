/*
 * Runs one user action in a client context and returns a list of results; forceExecution defaults
 * to false and eventLogging to true.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.Models;
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Interfaces;

public interface IActionDelegator {
    Task<List<ProcessorResult>> Run(UserAction action, UserActionContext clientContext, bool forceExecution = false, bool eventLogging = true);
}
