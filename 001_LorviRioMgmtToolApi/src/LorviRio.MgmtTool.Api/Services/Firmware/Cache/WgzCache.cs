/*
 * Groups locally stored wgz files by FWType, with one FWFileCacheWrapper per type holding that
 * type's files by version. Readers get copied lists sorted newest first by the version and build
 * number parsed together.
 */
using System.Collections.Concurrent;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.Firmware.Models;
using LorviRio.MgmtTool.Api.Services.Firmware.Versioning;

namespace LorviRio.MgmtTool.Api.Services.Firmware.Cache
{
    /// <summary>
    /// The locally stored wgz files, per FWType
    /// </summary>
    public class WgzCache
    {
        private readonly ConcurrentDictionary<int, FWFileCacheWrapper> _byType = new();

        public List<FWFile> All => [.. _byType.Values.SelectMany(x => x.GetAvailableVersions())];

        /// <summary>
        /// The files of a FWType, newest first
        /// </summary>
        public List<FWFile> GetByFwType(int fwType)
            => _byType.TryGetValue(fwType, out var entry)
                ? [.. entry.GetAvailableVersions().OrderByDescending(x => FirmwareVersion.Parse(x.Version, x.BuildNumber), FirmwareVersionComparer.Instance)]
                : [];

        /// <summary>
        /// Null when no file of the type is stored.
        /// </summary>
        public FWFile GetLatest(int fwType) => GetByFwType(fwType).FirstOrDefault();

        /// <summary>
        /// A wrapper created here starts with no most recent online file. A file whose version is
        /// already stored replaces the stored one.
        /// </summary>
        public void Add(int fwType, FWFile file) => _byType.GetOrAdd(fwType, t => new FWFileCacheWrapper(null, t)).AddOrUpdate(file);

        public bool Remove(int fwType, string version)
        {
            // False when the type is unknown, the version is not stored, or the wrapper does not
            // remove it.
            var file = _byType.TryGetValue(fwType, out var entry) ? entry.GetVersion(version) : null;
            return file != null && entry.TryDelete(file);
        }
    }
}
