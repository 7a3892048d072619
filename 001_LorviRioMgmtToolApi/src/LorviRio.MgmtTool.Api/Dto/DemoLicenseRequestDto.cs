/*
 * Requests a demo license, giving a name, an email, a company name and a license type.
 */
using LorviRio.MgmtTool.Api.Services.Licensing;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class DemoLicenseRequestDto
    {
        public string Name { get; set; }

        public string Email { get; set; }

        public string CompanyName { get; set; }

        public LicenseType LicenseType { get; set; }
    }
}
