/*
 * Declares a downloader that fetches missing firmware versions, and two services that each fetch
 * the missing files of one firmware package kind.
 */
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.Firmware.Download
{
    public interface IFirmwareDownloader
    {
        /// <summary>
        /// Run an initial download of missing firmware versions
        /// </summary>
        Task SyncDownloadsAsync(CancellationToken ct = default);
    }

    public interface IWgzDownloadService
    {
        Task DownloadMissingAsync(CancellationToken ct = default);
    }

    public interface IRaucbDownloadService
    {
        Task DownloadMissingAsync(CancellationToken ct = default);
    }

}
