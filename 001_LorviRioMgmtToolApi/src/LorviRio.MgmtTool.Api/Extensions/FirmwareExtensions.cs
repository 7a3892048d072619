using Microsoft.AspNetCore.Http;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate;
using LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate.Exceptions;

namespace LorviRio.MgmtTool.Api.Extensions
{
    public static class FirmwareExtensions
    {
        /// <summary>
        /// True for an <see cref="IOException"/> caused by a full disk (ENOSPC, ERROR_HANDLE_DISK_FULL, ERROR_DISK_FULL)
        /// </summary>
        public static bool IsDiskFullException(this Exception ex)
            => ex is IOException && ex.HResult is 28 or unchecked((int)0x80070027) or unchecked((int)0x80070070);

        public static void ThrowFwUpdateTimeoutIfCancellationRequested(this CancellationToken cancellationToken, string serial, ApiResponseCode responseCode)
        {
            if (cancellationToken.IsCancellationRequested)
                throw new FWUpdateCancelledException(serial, responseCode);
        }

        /// <summary>
        /// The first range of the Range header ("bytes=start-[end]"), or null if there is none with a start
        /// </summary>
        public static DownloadRange GetRange(this HttpRequest request)
        {
            var range = request.GetTypedHeaders().Range?.Ranges.FirstOrDefault();
            return range?.From == null ? null : new DownloadRange(range.From.Value, range.To);
        }

        public static bool OverlapsOrAdjacent(this DownloadRange range, DownloadRange other)
            => other.Start <= range.End + 1 && range.Start <= other.End + 1;

        public static DownloadRange MergeWith(this DownloadRange range, DownloadRange other)
            => new(Math.Min(range.Start, other.Start), Math.Max(range.End.Value, other.End.Value));
    }
}
