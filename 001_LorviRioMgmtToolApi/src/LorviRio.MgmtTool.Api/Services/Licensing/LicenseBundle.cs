/*
 * Mutable data holder grouping one license's hardware ID, key, type, status, optional expiration
 * and validity date.
 */
using System;

namespace LorviRio.MgmtTool.Api.Services.Licensing;

public class LicenseBundle
{
    public string HardwareId { get; set; }
    public string LicenseKey { get; set; }
    public LicenseType Type { get; set; }
    public LicenseStatus Status { get; set; }
    public DateTime? Expiration { get; set; }
    public DateTime ValidUntil { get; set; }
}
