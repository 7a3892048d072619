/*
 * Streams one url into a temporary file using an HTTP client from the communication factory, and
 * reports success as a boolean instead of throwing. Start creates the cancellation source that
 * Cancel triggers, and InProgress is true only while Start runs.
 */
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Shared.Interfaces;

namespace LorviRio.MgmtTool.Api.Services.Firmware.Models
{
    /// <summary>
    /// Downloads one firmware file from its url into a temporary file; others wait on <see cref="AutoResetEvent"/>
    /// </summary>
    public class FWDownloadTask
    {
        private readonly string _tempTargetFile;
        private readonly string _url;
        private readonly ILogger<FWDownloadTask> _logger;
        private CancellationTokenSource _cts;

        public FWDownloadTask(string tempTargetFile, string url, ILogger<FWDownloadTask> logger)
        {
            _tempTargetFile = tempTargetFile;
            _url = url;
            _logger = logger;
        }

        /// <summary>
        /// Set when the download is finished or given up
        /// </summary>
        public AutoResetEvent AutoResetEvent { get; } = new(false);
        public bool InProgress { get; private set; }
        public string TempTargetFileName => Path.GetFileName(_tempTargetFile);

        /// <summary>
        /// Before the first Start there is no source, so Cancel does nothing.
        /// </summary>
        public void Cancel() => _cts?.Cancel();

        /// <summary>
        /// Downloads the file; true if it was stored completely
        /// </summary>
        public async Task<bool> Start(ICommunicationFactory communicationFactory)
        {
            _cts = new CancellationTokenSource();
            InProgress = true;
            try
            {
                // Creates the target directory first, for example the raucb subdirectory, so
                // opening the file does not fail for a missing folder.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_tempTargetFile))!);
                using var client = communicationFactory.CreateHttpClient();
                // Reading only the headers lets the body be copied as a stream instead of being
                // held in memory whole.
                using var response = await client.GetAsync(_url, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
                // A non-success status throws and ends in the catch, so the method returns false.
                response.EnsureSuccessStatusCode();

                // FileMode.Create truncates a temp file left over from an earlier attempt.
                await using (var input = await response.Content.ReadAsStreamAsync(_cts.Token))
                await using (var output = File.Open(_tempTargetFile, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await input.CopyToAsync(output, _cts.Token);
                }
                _logger.LogDebug("Downloaded <{url}> to <{file}>", _url, _tempTargetFile);
                return true;
            }
            catch (Exception e)
            {
                // Cancellation arrives here too, as an exception, and also yields false.
                _logger.LogWarning(e, "Download of <{url}> to <{file}> failed", _url, _tempTargetFile);
                return false;
            }
            finally
            {
                InProgress = false;
            }
        }
    }
}
