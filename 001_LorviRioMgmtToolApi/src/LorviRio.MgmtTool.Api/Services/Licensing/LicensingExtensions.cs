/*
 * Registers licensing with one shared licence provider, a licence service per scope, and the
 * licence check running as a hosted service.
 */
namespace LorviRio.MgmtTool.Api.Services.Licensing;

public static class LicensingExtensions
{
    public static IServiceCollection AddLicensing(this IServiceCollection services)
    {
        services.AddSingleton<ILicenseProvider, LicenseProvider>();
        services.AddScoped<ILicenseService, LicenseService>();
        services.AddHostedService<LicenseCheckService>();
        return services;
    }
}
