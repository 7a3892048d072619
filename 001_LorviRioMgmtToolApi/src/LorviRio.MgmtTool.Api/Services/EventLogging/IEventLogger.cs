/*
 * Declares recording of device events singly, in bulk, or from EventLogDevice records, plus
 * marking entries as read.
 */
using System.Security.Claims;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.EventLogging;

public interface IEventLogger
{
    /// <summary>
    /// Here the info and error messages default to empty strings, but in AddBulk they default to
    /// null.
    /// </summary>
    void Add(
        string deviceId,
        UserAction action,
        EventTrigger Trigger,
        EventResult result,
        String infoMessage = "",
        String errorMessage = "",
        UserActionContext? actionContext = null);

    void AddBulk(
        string[] deviceIds,
        UserAction action,
        EventTrigger trigger,
        EventResult[] results,
        string? infoMessage = null,
        string[]? errorMessages = null,
        UserActionContext? actionContext = null);

    /// <summary>
    /// This overload takes a ClaimsPrincipal and a correlation id instead of a UserActionContext. A
    /// call that stops before the seventh argument, or passes a bare null there, fits both
    /// overloads, so name or type that argument.
    /// </summary>
    void AddBulk(
        string[] deviceIds,
        UserAction action,
        EventTrigger trigger,
        EventResult[] results,
        string? infoMessage = null,
        string[]? errorMessages = null,
        ClaimsPrincipal? user = null,
        string? correlationId = null);

    void AddDeviceLogs(UserAction action, EventTrigger trigger, EventLogDevice[] eventLogDevices, string infoMessage = "");

    Task<bool> SetReadAck(int[] ids, bool readAck);
}
