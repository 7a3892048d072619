/*
 * Builds one AutoMapper configuration from all mapping groups and registers the resulting mapper
 * as a singleton.
 */
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using LorviRio.MgmtTool.Api.Mappings;

namespace LorviRio.MgmtTool.Api.Extensions
{
    public static class MapperExtensions
    {
        /// <summary>
        /// Registers the <see cref="IMapper"/> built from all mapping groups.
        /// </summary>
        public static IServiceCollection AddMapper(this IServiceCollection services)
        {
            // The factory runs on first resolution, so the configuration is built only once and
            // only when needed.
            services.AddSingleton<IMapper>(provider =>
            {
                // The device mappings receive the scope factory instead of scoped services,
                // because a singleton mapper cannot hold scoped services directly.
                var scopeFactory = provider.GetRequiredService<IServiceScopeFactory>();
                var config = new MapperConfiguration(cfg =>
                {
                    // Each constructor adds its maps to cfg; the objects themselves are not kept.
                    new DefaultMappings(cfg);
                    new AdminMessageMapping(cfg);
                    new DeviceActionMapping(cfg);
                    new DeviceMapping(cfg, scopeFactory);
                    new FirmwareMapping(cfg);
                    new ScheduledTaskMapping(cfg);
                    new SettingsFileMapping(cfg);
                    new SettingsGroupMapping(cfg);
                    new SettingsTemplateMetaMapping(cfg);
                });
                return config.CreateMapper();
            });
            return services;
        }
    }
}
