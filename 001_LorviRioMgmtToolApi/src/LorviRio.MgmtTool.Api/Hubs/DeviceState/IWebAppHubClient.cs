/*
 * Callbacks the server can push to connected web app clients, each returning a Task. Device data,
 * device state and deletions arrive as arrays, so one call may cover several devices. Other
 * callbacks carry a single report or DTO, and two take no arguments at all.
 */
using System;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Dto.Request;

namespace LorviRio.MgmtTool.Api.Hubs.DeviceState
{
    public interface IWebAppHubClient
    {
        Task OnDeviceDataUpdated(DeviceDto[] devices);
        Task OnDeviceStateUpdated(DeviceStateDto[] devices);
        Task OnDeviceDeleted(string[] deviceIds);
        Task OnWebUiAvailable();
        Task OnTaskExecuted(ScheduledTaskExecutionReportDto report);
        Task OnAdminMessageBroadcastReportUpdated(AdminMessageBroadcastReportDto report);
        Task OnDeviceRegistrationChanged(DeviceRegistrationSummaryDto registrationSummary);
        /// <summary>
        /// The action id is nullable, so a web UI URL can be sent without a matching action.
        /// </summary>
        Task OnOpenWebUrl(Guid? actionId, GetWebUiResponseDto dto);
        Task OnEventLogReadAckUpdated(EventLogReadAckDto dto);
        Task OnEventLogUpdated(EventLogSummaryDto dto);
        Task OnUserActionResponse(UserActionResponseDto response);
        Task OnSystemCheckExecuted(SystemCheckDto dto);
        Task OnApplicationInfoChanged();
    }
}
