/*
 * Action payloads carry the target device ids and a text summary for the event log.
 */
using System.Collections.Generic;
using LorviRio.MgmtTool.Api.Dto;

namespace LorviRio.MgmtTool.Api.Interfaces;

public interface IActionPayload {
    List<string> DeviceIds { get; set; }

    string GetEventLogInfo();
}
