/*
 * Runs one firmware synchronisation pass. It waits until the download coordinator reports no
 * running downloads, then asks the WGZ service and then the RAUCB service to fetch whatever is
 * missing. Logging marks the start and end of each pass.
 */
using Microsoft.Extensions.Logging;

namespace LorviRio.MgmtTool.Api.Services.Firmware.Download
{
    public class FirmwareDownloader : IFirmwareDownloader
    {
        private readonly IDownloadCoordinator _coord;
        private readonly IWgzDownloadService _wgzDownloader;
        private readonly IRaucbDownloadService _raucDownloader;
        private readonly ILogger<FirmwareDownloader> _logger;

        public FirmwareDownloader(IDownloadCoordinator coord,
            IWgzDownloadService wgzDownloader, IRaucbDownloadService raucDownloader, 
            ILogger<FirmwareDownloader> logger)
        {
            _coord = coord;
            _wgzDownloader = wgzDownloader;
            _raucDownloader = raucDownloader;
            _logger = logger;
        }

        public async System.Threading.Tasks.Task SyncDownloadsAsync(CancellationToken ct = default)
        {
            _logger.LogDebug("Auto-FW sync check STARTED");

            // Warten bis laufende Downloads abgeschlossen sind
            await _coord.WaitForIdleAsync(ct);

            // The two services run one after the other, WGZ first. An exception from the WGZ step
            // skips the RAUCB step and the completion log.
            await _wgzDownloader.DownloadMissingAsync();
            await _raucDownloader.DownloadMissingAsync();

            _logger.LogInformation("Auto-FW sync check COMPLETED");
        }
    }
}
