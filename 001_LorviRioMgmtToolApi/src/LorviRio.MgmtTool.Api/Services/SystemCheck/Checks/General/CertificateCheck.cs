/*
 * Checks the configured HTTPS certificate in three steps: it must be found, it must be valid
 * according to CertificateHelper, and its CN must equal the host of the configured hosting URL.
 * The first step that fails decides the message.
 */
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Services.SystemCheck.Checks.General;

/// <summary>
/// The HTTPS certificate exists, is valid and was made for the host of the hosting domain
/// </summary>
public class CertificateCheck : ISystemCheck
{
    private readonly IOptionsMonitor<HostingConfig> _hostingConfig;

    public CertificateCheck(IOptionsMonitor<HostingConfig> hostingConfig)
    {
        _hostingConfig = hostingConfig;
    }

    /// <summary>
    /// The value is read from the options monitor on each access, so turning HTTPS off in
    /// configuration drops this check from the next run.
    /// </summary>
    public bool Enabled => _hostingConfig.CurrentValue.UseHttps;

    public string Title => "HTTPS certificate";

    public string Description => "The HTTPS certificate is valid and matches the hosting domain.";

    public SystemCheckAction Action => SystemCheckAction.ResetCertificate;

    public string ActionTooltip => "Creates a new certificate for the local IP address and sets the hosting domain to it.";

    public Task<SystemCheckResult> Run()
    {
        CertificateHelper.CertValidationResult validation;
        try
        {
            validation = CertificateHelper.ValidateCertificate();
        }
        catch (FileNotFoundException)
        {
            return Task.FromResult(SystemCheckResult.Failed("No certificate found"));
        }

        if (!validation.IsValid)
            return Task.FromResult(SystemCheckResult.Failed($"Certificate for {validation.CN} is not valid (valid until {validation.NotAfter})"));

        var hostingUrl = _hostingConfig.CurrentValue.HostingUrl;
        if (!Uri.TryCreate(hostingUrl, UriKind.Absolute, out var uri) || !string.Equals(uri.Host, validation.CN, StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(SystemCheckResult.Failed($"Certificate was made for {validation.CN}, the hosting domain is <{hostingUrl}>"));

        return Task.FromResult(SystemCheckResult.Ok($"Certificate for {validation.CN} valid until {validation.NotAfter}"));
    }
}
