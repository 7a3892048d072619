namespace LorviRio.MgmtTool.Api.Services.Firmware.Download;

public interface IDownloadCoordinator
{
    /// <summary>
    /// Returns false when the download is not started. Each started key is paired with
    /// DownloadCompleted for the same key.
    /// </summary>
    Task<bool> TryStartDownload(DownloadKey key, CancellationToken ct = default);
    Task DownloadCompleted(DownloadKey key, CancellationToken ct = default);

    Task WaitForIdleAsync(CancellationToken ct = default);

    /// <summary>
    /// Wait for idle and then hold the lock during the entire action
    /// </summary>
    Task WithMasterLockAsync(Func<Task> action, CancellationToken ct = default);
}
