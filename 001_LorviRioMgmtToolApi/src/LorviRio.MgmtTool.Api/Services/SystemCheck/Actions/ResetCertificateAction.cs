/*
 * Recreates the local development certificate for the machine's best IP address and points the
 * hosting settings at that address. Run validates the current certificate to get its CN and picks
 * a local IP for it. It then forces the certificate to be regenerated, rewrites
 * Hosting:HostingDomain in appsettings if the URL changed, reloads configuration and reruns the
 * system check. Failures are reported in the returned message instead of being thrown.
 */
using System.Net;
using System.Text.RegularExpressions;

using Microsoft.Extensions.Options;

using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Helpers.Log;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Services.SystemCheck.Actions;

public class ResetCertificateAction : ISystemCheckAction
{
    private ILogger<ResetCertificateAction> _logger;
    private ISystemCheckDataProvider _systemCheckDataProvider;
    private IConfiguration _config;
    private readonly HostingConfig _hostingConfig;

    public ResetCertificateAction(ILogger<ResetCertificateAction> _logger, ISystemCheckDataProvider _systemCheckDataProvider, IConfiguration _config,
        IOptionsSnapshot<HostingConfig> optionsSnapshot)
    {
        this._logger = _logger;
        this._systemCheckDataProvider = _systemCheckDataProvider;
        this._config = _config;
        _hostingConfig = optionsSnapshot.Value;
    }


    public Task<SystemCheckActionResponseDto> Run()
    {
        SystemCheckActionResponseDto result = new();
        try
        {
            SimpleLogger slog = new SimpleLogger(_logger);
            CertificateHelper.CertValidationResult cvr = CertificateHelper.ValidateCertificate();

            IPAddress bestIP = NetworkHelper.GetLocalIPAddress(cvr.CN);
            // With no IP nothing is recreated or rewritten, and Success is not set to true.
            if (bestIP == null)
            {
                _logger.LogWarning("No local IP found");
                result.Message = "No local IP found";
                return Task.FromResult(result);
            }

            CertificateHelper.EnsureDevCertificateExistence(slog, bestIP!.ToString(), forceRecreate: true);
            _logger.LogInformation("Certificate recreated");

            string newHostingUrl = GetNewHostingUrl(bestIP);
            // The new URL is compared with HostingDomain, and appsettings is written only when
            // they differ; the reload below runs either way.
            if (!newHostingUrl.Equals(_hostingConfig.HostingDomain))
            {
                _logger.LogInformation("Hosting Domain change from {OldHostingDomain} to {NewHostingDomain}", _hostingConfig.HostingDomain, newHostingUrl);
                ConfigHelper.UpdateAppsettings("Hosting:HostingDomain", newHostingUrl);
            }

            // *IMPORTANT*
            // Reload appsettings because otherwise a restart would be needed for the appsettings to take effect
            ((IConfigurationRoot)_config).Reload();
            _logger.LogInformation("Configuration reloaded");

            _systemCheckDataProvider.Run();
            _logger.LogInformation("System-check triggered.");

            result.Message = "Certificate renewed";
            result.Success = true;
        }
        catch (Exception ex)
        {
            // Any exception ends here, including a configuration that is not an IConfigurationRoot
            // or a HostingUrl that Uri cannot parse, and Success is not set to true.
            result.Message = "Failed to renew certificate: " + ex.Message;
            _logger.LogError(ex, "Execution of {MethodName} failed.", nameof(ResetCertificateAction));
        }

        return Task.FromResult(result);
    }

    internal string GetNewHostingUrl(IPAddress bestIP)
    {
        var oldURL = _hostingConfig.HostingUrl;
        var protocol = _hostingConfig.UseHttps ? "https" : "http";
        string ip = bestIP.ToString();
        string ipPort = "";

        if (!string.IsNullOrEmpty(oldURL))
        {
            Uri uri = new Uri(oldURL);
            if (!uri.IsDefaultPort) // https://123.123.123.123:8080
            {
                ipPort = $":{uri.Port}";
            }
        }

        return $"{protocol}://{ip}{ipPort}";
    }
}
