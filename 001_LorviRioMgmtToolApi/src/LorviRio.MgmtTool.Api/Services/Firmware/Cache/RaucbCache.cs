/*
 * Keeps raucb bundle files in a concurrent dictionary keyed by verity hash, compared
 * case-insensitively. Adding a bundle whose hash is already known replaces that entry.
 */
using System.Collections.Concurrent;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.Firmware.Versioning;

namespace LorviRio.MgmtTool.Api.Services.Firmware.Cache
{
    /// <summary>
    /// The locally stored raucb bundles, by verity hash
    /// </summary>
    public class RaucbCache
    {
        private readonly ConcurrentDictionary<string, FWFile> _byHash = new(StringComparer.OrdinalIgnoreCase);

        public List<FWFile> All => [.. _byHash.Values];

        /// <summary>
        /// The bundles compatible with a model, newest first
        /// </summary>
        public List<FWFile> GetByModel(string model)
        {
            var lowerModel = model?.ToLowerInvariant();
            // Each file's Models list is searched for the lowercased model as an exact entry.
            // Files without Models never match.
            return [.. _byHash.Values.Where(x => x.Models?.Contains(lowerModel) ?? false)
                .OrderByDescending(x => FirmwareVersion.Parse(x.Version, x.BuildNumber), FirmwareVersionComparer.Instance)];
        }

        public void Add(FWFile file) => _byHash[file.CmsInfo.VerityHash] = file;

        public bool Remove(string verityHash) => _byHash.TryRemove(verityHash, out _);
    }
}
