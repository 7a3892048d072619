using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using LorviRio.MgmtTool.Shared.FPMgmt.Model;
using LorviRio.MgmtTool.Shared.Helpers;

namespace LorviRio.MgmtTool.Api.Services.Licensing;

/// <summary>
/// State of the licence of this installation. A licence (<see cref="ServiceLicense"/>) counts only if its signature
/// verifies with the vendor key, it is bound to this machine (<see cref="HardwareUtils.GetHardwareId"/>) and it has not expired;
/// otherwise the status is Disabled and the type Free.
/// </summary>
public class LicenseProvider : ILicenseProvider
{
    // public key of the licence vendor (PEM); it is not part of this code, so no licence verifies
    private static ReadOnlySpan<byte> LICENSE_PUBLIC_KEY => "<LICENSE_PUBLIC_KEY_PEM>"u8;

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<LicenseProvider> _logger;
    private readonly SemaphoreSlim _manualTrigger = new(0, 1);

    public LicenseProvider(IServiceScopeFactory scopeFactory, ILogger<LicenseProvider> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public string? LicenseKey { get; set; }
    public LicenseStatus Status { get; set; } = LicenseStatus.Disabled;
    public LicenseType Type { get; set; } = LicenseType.Free;
    public DateTime? ValidUntil { get; set; }
    public bool Expired { get; set; }
    public bool RevalidationRequired { get; set; }

    public LicenseType TypeEffective => Status != LicenseStatus.Disabled && !Expired ? Type : LicenseType.Free;

    /// <summary>
    /// Waits for <see cref="CheckLicense"/>; false after the timeout
    /// </summary>
    public Task<bool> WaitForManualTrigger(int millisecondsTimeout, CancellationToken cancellationToken) =>
        _manualTrigger.WaitAsync(millisecondsTimeout, cancellationToken);

    /// <summary>
    /// Reads the stored licence and checks it (signature, hardware id, expiry)
    /// </summary>
    public void CheckLicense()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var license = scope.ServiceProvider.GetRequiredService<ILicenseService>().GetLicenseFromDB().GetAwaiter().GetResult();
            Apply(license == null ? null : Validate(license, _logger));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "License check failed");
            Apply(null);
        }

        lock (_manualTrigger)
        {
            if (_manualTrigger.CurrentCount == 0)
                _manualTrigger.Release();
        }
    }

    /// <summary>
    /// The licence's content if its signature verifies and it is issued for this machine, else null
    /// </summary>
    public static LicenseBundle Validate(ServiceLicense license, ILogger logger)
    {
        if (!VerifySignature(license, logger))
        {
            logger.LogWarning("License {key}: invalid signature", license.Key);
            return null;
        }

        var bundle = JsonConvert.DeserializeObject<LicenseBundle>(license.Data);
        if (bundle == null || bundle.LicenseKey != license.Key || bundle.HardwareId != HardwareUtils.GetHardwareId())
        {
            logger.LogWarning("License {key} is not issued for this machine", license.Key);
            return null;
        }

        return bundle;
    }

    private static bool VerifySignature(ServiceLicense license, ILogger logger)
    {
        if (string.IsNullOrEmpty(license.Data) || string.IsNullOrEmpty(license.Signature))
            return false;

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(Encoding.UTF8.GetString(LICENSE_PUBLIC_KEY));
            return rsa.VerifyData(Encoding.UTF8.GetBytes(license.Data), Convert.FromBase64String(license.Signature),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex)
        {
            logger.LogWarning("License {key}: signature cannot be verified ({message})", license.Key, ex.Message);
            return false;
        }
    }

    private void Apply(LicenseBundle bundle)
    {
        var now = DateTime.UtcNow;
        LicenseKey = bundle?.LicenseKey;
        Type = bundle?.Type ?? LicenseType.Free;
        Status = bundle?.Status ?? LicenseStatus.Disabled;
        ValidUntil = bundle?.ValidUntil;
        Expired = bundle?.Expiration < now;
        RevalidationRequired = bundle != null && bundle.ValidUntil < now;

        _logger.LogInformation("License: {status}/{type}{expired}, valid until {validUntil}", Status, Type, Expired ? " (expired)" : "", ValidUntil);
    }
}
