/*
 * Delegate mapping a UserAction key to an IActionProcessor, so that processors are picked by
 * action through a single callable.
 */
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Shared.FPMgmt.Model;

namespace LorviRio.MgmtTool.Api.Services.ActionProcessing;

public delegate IActionProcessor ProcessorResolver(UserAction key);
