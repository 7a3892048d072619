/*
 * Carries a device id with its password and an optional admin PIN.
 */
namespace LorviRio.MgmtTool.Api.Dto
{
    public class DeviceLoginCredentialsDto
    {
        public string DeviceId { get; set; }

        public string Password { get; set; }

        public int? AdminPin { get; set; }
    }
}
