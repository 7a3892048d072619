/*
 * Builds an equality key for a firmware file. RAUCB files are keyed by their verity hash and WGZ
 * files by firmware type and version. Two files needing the same download compare equal, which
 * suits sets and dictionary lookups.
 */
using LorviRio.MgmtTool.Api.Models;

namespace LorviRio.MgmtTool.Api.Services.Firmware.Download
{
    public sealed class DownloadKey : IEquatable<DownloadKey>
    {
        public string Identifier { get; }

        public DownloadKey(FWFileMeta file)
        {
            if (file.IsRaucb)
            {
                Identifier = "raucb:" + file.VerityHash;
            }
            else
            {
                Identifier = $"wgz:{file.FWType}:{file.Version}";
            }
        }

        /// <summary>
        /// Equality compares the identifier strings ordinally. GetHashCode hashes the same string,
        /// so equal keys always hash alike.
        /// </summary>
        public bool Equals(DownloadKey? other) =>
             other is not null && Identifier == other.Identifier;

        public override bool Equals(object? obj) =>
            obj is DownloadKey other && Equals(other);

        public override int GetHashCode() => Identifier.GetHashCode();

        public override string ToString() => Identifier;
    }
}
