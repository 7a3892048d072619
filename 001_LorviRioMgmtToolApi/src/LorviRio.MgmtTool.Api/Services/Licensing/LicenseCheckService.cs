/*
 * Keeps the LicenseProvider's state current and renews an outdated licence at most once per check
 * cycle. ExecuteAsync checks at start, then loops. If the provider reports that revalidation is
 * required and a key is known, it calls RenewLicense, then waits up to a day on the provider's
 * trigger. A timeout runs a new check and allows another renewal; a trigger from CheckLicense only
 * repeats the loop.
 */
using LorviRio.MgmtTool.Shared.FPMgmt;
using LorviRio.MgmtTool.Shared.FPMgmt.Model;
using LorviRio.MgmtTool.Shared.Helpers;

namespace LorviRio.MgmtTool.Api.Services.Licensing;

/// <summary>
/// Checks the licence at start and daily (expiry); renews it at the licence server (FPMgmt) when its validity ended
/// </summary>
public class LicenseCheckService : BackgroundService
{
    /// <summary>
    /// One day is 86,400,000 ms, which fits the int that WaitForManualTrigger takes.
    /// </summary>
    private static readonly int CheckIntervalMilliseconds = (int)TimeSpan.FromDays(1).TotalMilliseconds;

    private readonly ILicenseProvider _licenseProvider;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<LicenseCheckService> _logger;

    public LicenseCheckService(ILicenseProvider licenseProvider, IServiceScopeFactory scopeFactory, ILogger<LicenseCheckService> logger)
    {
        _licenseProvider = licenseProvider;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Hands control back to the host before the synchronous first check, so host startup does
        // not wait for it.
        await Task.Yield();
        _licenseProvider.CheckLicense();

        var renewalTried = false;
        while (!stoppingToken.IsCancellationRequested)
        {
            // at most one renewal per interval
            if (!renewalTried && _licenseProvider.RevalidationRequired && !string.IsNullOrEmpty(_licenseProvider.LicenseKey))
            {
                // Set before the call, so a failed renewal is not retried until the next timeout.
                renewalTried = true;
                await RenewLicense();
            }

            // a check (CheckLicense) wakes up this loop; otherwise check again after the interval
            if (!await _licenseProvider.WaitForManualTrigger(CheckIntervalMilliseconds, stoppingToken))
            {
                // CheckLicense also releases the trigger, so the wait right after any check
                // returns true at once; the full-day wait comes on the following pass.
                renewalTried = false;
                _licenseProvider.CheckLicense();
            }
        }
    }

    private async Task RenewLicense()
    {
        // A fresh scope for the HTTP client and the licence service, disposed when the method
        // ends.
        using var scope = _scopeFactory.CreateScope();
        var license = await scope.ServiceProvider.GetRequiredService<IFpMgmtHttpClient>().RenewServiceLicense(new ServiceLicenseRenewRequest
        {
            HardwareId = HardwareUtils.GetHardwareId(),
            LicenseKey = _licenseProvider.LicenseKey,
            ServiceType = ServiceType.AlarmManagement
        });

        // On null nothing is stored, and the current licence state stays as it is.
        if (license == null)
        {
            _logger.LogWarning("License {key} could not be renewed", _licenseProvider.LicenseKey);
            return;
        }

        // Only a stored licence is re-checked, which loads it from the database and updates the
        // provider's state.
        if (await scope.ServiceProvider.GetRequiredService<ILicenseService>().PersistLicenseInfo(license))
            _licenseProvider.CheckLicense();
    }
}
