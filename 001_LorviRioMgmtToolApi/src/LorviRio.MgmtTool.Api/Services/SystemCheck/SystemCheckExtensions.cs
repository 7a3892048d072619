/*
 * Wires the system-check feature into the service collection: one shared data provider, scoped
 * checks and actions, and the loop that runs them.
 */
using Microsoft.Extensions.DependencyInjection.Extensions;
using LorviRio.MgmtTool.Api.Services.SystemCheck.Actions;
using LorviRio.MgmtTool.Api.Services.SystemCheck.Checks;
using LorviRio.MgmtTool.Api.Services.SystemCheck.Checks.General;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Services.SystemCheck;

public static class SystemCheckExtensions
{
    /// <summary>
    /// Registers the system-checks, their actions (keyed by SystemCheckAction) and the service running them
    /// </summary>
    public static IServiceCollection AddSystemChecks(this IServiceCollection services)
    {
        // TryAdd keeps an earlier provider registration if one exists, so every consumer gets the
        // same single instance.
        services.TryAddSingleton<ISystemCheckDataProvider, SystemCheckDataProvider>();
        // Both checks share the ISystemCheck type. GetServices returns them in this order, which
        // becomes the order of the result items.
        services.AddScoped<ISystemCheck, CertificateCheck>();
        services.AddScoped<ISystemCheck, HostingDomainCheck>();
        services.AddKeyedScoped<ISystemCheckAction, ResetCertificateAction>(SystemCheckAction.ResetCertificate);
        services.AddHostedService<SystemCheckService>();
        return services;
    }
}
