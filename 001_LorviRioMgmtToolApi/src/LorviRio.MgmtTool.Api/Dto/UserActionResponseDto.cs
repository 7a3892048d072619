using System;

namespace LorviRio.MgmtTool.Api.Dto
{
    /// <summary>
    /// Result of a user action, pushed to the web-ui client that started it
    /// </summary>
    public class UserActionResponseDto
    {
        /// <summary>
        /// ActionId is nullable, so a response can be sent without an action id.
        /// </summary>
        public Guid? ActionId { get; set; }

        public bool Success { get; set; }

        public ApiResponse ApiResponse { get; set; }

        public UserActionDeviceResponseDto[] DeviceResponses { get; set; }
    }
}
