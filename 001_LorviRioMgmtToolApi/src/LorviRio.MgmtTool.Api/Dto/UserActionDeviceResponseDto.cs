/*
 * Per-device outcome of a user action: the device id, a success flag, a response code and a
 * message.
 */
using LorviRio.MgmtTool.Api.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class UserActionDeviceResponseDto
    {
        public string DeviceId { get; set; }

        public bool Success { get; set; }

        public ApiResponseCode ResponseCode { get; set; }

        public string ResponseMessage { get; set; }
    }
}
