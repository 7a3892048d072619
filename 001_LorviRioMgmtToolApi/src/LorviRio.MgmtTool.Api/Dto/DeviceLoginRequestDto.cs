/*
 * Holds one set of admin credentials per device to log into.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class DeviceLoginRequestDto
    {
        public List<DeviceLoginCredentialsDto> AdminCredentials { get; set; }
    }
}
