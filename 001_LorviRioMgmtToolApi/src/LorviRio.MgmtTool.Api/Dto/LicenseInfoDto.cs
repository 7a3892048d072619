/*
 * License state as sent to clients: its key, type and status, an optional end date, and flags for
 * expiry and for required revalidation.
 */
using LorviRio.MgmtTool.Api.Services.Licensing;

namespace LorviRio.MgmtTool.Api.Dto
{
    public class LicenseInfoDto
    {
        public string Key { get; set; }

        public LicenseType Type { get; set; }

        public LicenseStatus Status { get; set; }

        public DateTime? ValidUntil { get; set; }

        public bool Expired { get; set; }

        public bool RevalidationRequired { get; set; }
    }
}
