/*
 * Declares the current license state (key, status, type, expiry, revalidation flag), a license
 * check, and a cancellable, millisecond-bounded wait for a manual trigger.
 */
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.Licensing;

public interface ILicenseProvider
{
    string? LicenseKey { get; set; }
    LicenseStatus Status { get; set; }
    LicenseType Type { get; set; }
    DateTime? ValidUntil { get; set; }
    bool Expired { get; set; }
    bool RevalidationRequired { get; set; }

    Task<bool> WaitForManualTrigger(int millisecondsTimeout, CancellationToken cancellationToken);
    void CheckLicense();
    LicenseType TypeEffective { get; }
}
