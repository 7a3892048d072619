using LorviRio.MgmtTool.Api.Models;

namespace LorviRio.MgmtTool.Api.Services.Firmware.Models
{
    /// <summary>
    /// The wgz files of one FWType: the most recent version online and the versions stored locally
    /// </summary>
    public class FWFileCacheWrapper
    {
        private readonly Dictionary<string, FWFile> _local = new(StringComparer.OrdinalIgnoreCase);

        public FWFileCacheWrapper(FWFile mostRecentOnline, int fwType)
        {
            MostRecentOnline = mostRecentOnline;
            FWType = fwType;
        }

        public int FWType { get; }
        public FWFile MostRecentOnline { get; set; }

        /// <summary>
        /// The local file of the most recent online version, if stored
        /// </summary>
        public FWFile CurrentLocal => MostRecentOnline == null ? null : GetVersion(MostRecentOnline.Version);
        public bool HasCurrentVersion => CurrentLocal != null;

        public FWFile GetVersion(string version)
        {
            lock (_local)
                return version != null && _local.TryGetValue(version, out var file) ? file : null;
        }

        public List<FWFile> GetAvailableVersions()
        {
            lock (_local)
                return [.. _local.Values];
        }

        public void AddOrUpdate(FWFile file)
        {
            lock (_local)
                _local[file.Version] = file;
        }

        public bool TryDelete(FWFile file)
        {
            lock (_local)
                return _local.Remove(file.Version);
        }
    }
}
