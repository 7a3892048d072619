/*
 * Reports whether the current hosting URL from configuration is present and parses as an absolute
 * URI, in every system-check pass.
 */
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Services.SystemCheck.Checks.General;

/// <summary>
/// The hosting domain (used by devices and in e-mails to reach this server) is set and a valid URL
/// </summary>
public class HostingDomainCheck : ISystemCheck
{
    private readonly IOptionsMonitor<HostingConfig> _hostingConfig;

    public HostingDomainCheck(IOptionsMonitor<HostingConfig> hostingConfig)
    {
        _hostingConfig = hostingConfig;
    }

    public bool Enabled => true;

    public string Title => "Hosting domain";

    public string Description => "The hosting domain is set to the URL devices and e-mail receivers use to reach this server.";

    public SystemCheckAction Action => SystemCheckAction.None;

    public string ActionTooltip => null;

    public Task<SystemCheckResult> Run()
    {
        var hostingUrl = _hostingConfig.CurrentValue.HostingUrl;
        // A null or empty value gets its own message, apart from malformed values.
        if (string.IsNullOrEmpty(hostingUrl))
            return Task.FromResult(SystemCheckResult.Failed("No hosting domain set"));

        return Task.FromResult(Uri.TryCreate(hostingUrl, UriKind.Absolute, out _)
            ? SystemCheckResult.Ok(hostingUrl)
            : SystemCheckResult.Failed($"Hosting domain <{hostingUrl}> is not a valid URL"));
    }
}
