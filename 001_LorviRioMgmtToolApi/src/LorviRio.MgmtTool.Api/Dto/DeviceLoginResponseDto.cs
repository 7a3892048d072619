/*
 * Returns one device's access result and whether it uses a persisted password.
 */
using LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class DeviceLoginResponseDto
    {
        public string DeviceId { get; set; }

        public AccessPermittedResult DeviceAccess { get; set; }

        public bool UsePersistedPassword { get; set; }
    }
}
