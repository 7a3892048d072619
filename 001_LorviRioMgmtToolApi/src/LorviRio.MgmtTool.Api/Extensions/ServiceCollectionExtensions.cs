using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using LorviRio.MgmtTool.Shared.Configuration;

namespace LorviRio.MgmtTool.Api.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Needed so that the AppSettingsController can save new configurations to file this extensions defines a WritableOptions service singleton per type
        /// which can be injected in the controller.
        /// </summary>
        public static void ConfigureWritable<T>(
            this IServiceCollection services,
            IConfigurationSection section,
            string file = "appsettings.json") where T : class, new()
        {
            // This must run before the factory below. It binds the section so IOptionsMonitor<T>
            // returns its values instead of a bare new T().
            services.Configure<T>(section);

            // Registered as transient, so each resolve gets a new WritableOptions around the
            // shared options monitor.
            services.AddTransient<IWritableOptions<T>>(provider =>
            {
                // GetService returns null when a service is not registered. The ! operators only
                // silence the compiler and would still pass null through.
                var environment = provider.GetService<Microsoft.Extensions.Hosting.IHostEnvironment>();
                var options = provider.GetService<Microsoft.Extensions.Options.IOptionsMonitor<T>>();
                // section.Key is the last segment of the section path, so writes go back under the
                // same section name in the file.
                return new WritableOptions<T>(environment!, options!, section.Key, file);
            });
        }
    }
}
