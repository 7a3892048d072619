/*
 * Registers the firmware services as singletons, each created once and shared by all requests.
 * TryAdd keeps any registration made earlier, so a replacement registered before this call wins.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.Firmware;
using LorviRio.MgmtTool.Api.Services.Firmware.Cache;
using LorviRio.MgmtTool.Api.Services.Firmware.Compatibility;
using LorviRio.MgmtTool.Api.Services.Firmware.Download;
using LorviRio.MgmtTool.Api.Services.Firmware.Event;
using LorviRio.MgmtTool.Api.Services.Firmware.Metadata;
using LorviRio.MgmtTool.Api.Services.Firmware.Parsers;
using LorviRio.MgmtTool.Api.Services.Firmware.Storage;

namespace LorviRio.MgmtTool.Api.Extensions
{
    public static class FirmwareServiceExtensions
    {
        /// <summary>
        /// Registers the firmware file service (<see cref="FwFileService"/>) and what it builds on: metadata, caches, storage, events and downloads
        /// </summary>
        public static void AddFirmwareServices(this IServiceCollection services)
        {
            services.TryAddSingleton<FWConfigXmlParser>();
            services.TryAddSingleton<FWFileWgzParser>();
            services.TryAddSingleton<FWFileRaucParser>();
            // Separate caches for the two firmware file formats, wgz and raucb.
            services.TryAddSingleton<WgzCache>();
            services.TryAddSingleton<RaucbCache>();
            services.TryAddSingleton<FirmwareCompatibilityService>();
            services.TryAddSingleton<IFirmwareMetadataProvider, FirmwareMetadataProvider>();
            services.TryAddSingleton<IFirmwareEventHub, FirmwareEventHub>();
            services.TryAddSingleton<IFirmwareStorage, FirmwareStorage>();
            services.TryAddSingleton<IDownloadCoordinator, DownloadCoordinator>();
            services.TryAddSingleton<FirmwareDownloadService>();
            // Both download interfaces resolve to the single FirmwareDownloadService registered
            // above, so wgz and raucb downloads share one object and its state rather than getting
            // two.
            services.TryAddSingleton<IWgzDownloadService>(sp => sp.GetRequiredService<FirmwareDownloadService>());
            services.TryAddSingleton<IRaucbDownloadService>(sp => sp.GetRequiredService<FirmwareDownloadService>());
            services.TryAddSingleton<IFirmwareDownloader, FirmwareDownloader>();
            // Registration order does not matter here, because dependencies are resolved when the
            // first instance is built.
            services.TryAddSingleton<IFWFileService, FwFileService>();
        }
    }
}
