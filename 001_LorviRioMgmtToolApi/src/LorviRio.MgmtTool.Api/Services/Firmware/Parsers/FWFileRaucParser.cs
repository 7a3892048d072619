using System.Buffers.Binary;
using System.Security.Cryptography.Pkcs;
using System.Text;
using LorviRio.MgmtTool.Api.Services.Firmware.Models;

namespace LorviRio.MgmtTool.Api.Services.Firmware.Parsers
{
    /// <summary>
    /// Reads the manifest of a RAUC bundle (.raucb, verity format): the squashfs payload, then a DER CMS SignedData that
    /// encapsulates the manifest (INI text), then the size of the CMS as 8 bytes big-endian.
    /// The CMS is decoded, not verified: the keyring of the bundles is not shipped with this program.
    /// </summary>
    public class FWFileRaucParser
    {
        /// <summary>
        /// Reads [update] compatible, version, build and [bundle] verity-hash; throws <see cref="InvalidDataException"/> for other files
        /// </summary>
        public RaucCms Parse(string path)
        {
            using var stream = File.OpenRead(path);
            if (stream.Length < 8)
                throw new InvalidDataException($"<{path}> is no raucb bundle");

            var sizeBytes = new byte[8];
            stream.Seek(-8, SeekOrigin.End);
            stream.ReadExactly(sizeBytes);
            var cmsSize = BinaryPrimitives.ReadUInt64BigEndian(sizeBytes);
            if (cmsSize == 0 || cmsSize > (ulong)(stream.Length - 8) || cmsSize > 16 * 1024 * 1024)
                throw new InvalidDataException($"<{path}> is no raucb bundle (CMS size {cmsSize})");

            var cms = new byte[cmsSize];
            stream.Seek(-8 - (long)cmsSize, SeekOrigin.End);
            stream.ReadExactly(cms);

            var signedCms = new SignedCms();
            try
            {
                signedCms.Decode(cms);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                throw new InvalidDataException($"<{path}> is no raucb bundle (CMS)", e);
            }

            var manifest = ReadIni(Encoding.UTF8.GetString(signedCms.ContentInfo.Content));
            var rs = new RaucCms
            {
                Compatible = [.. Get(manifest, "update", "compatible").Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(x => x.ToLowerInvariant())],
                Version = Get(manifest, "update", "version").TrimStart('v', 'V'),
                Build = Get(manifest, "update", "build"),
                VerityHash = Get(manifest, "bundle", "verity-hash").ToLowerInvariant()
            };
            if (rs.Compatible.Count == 0 || rs.Version.Length == 0 || rs.VerityHash.Length != 64)
                throw new InvalidDataException($"<{path}> has no complete raucb manifest");
            return rs;
        }

        private static string Get(Dictionary<string, string> manifest, string section, string key)
            => manifest.TryGetValue($"{section}.{key}", out var value) ? value : "";

        private static Dictionary<string, string> ReadIni(string text)
        {
            var rs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var section = "";
            foreach (var line in text.Split('\n').Select(x => x.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1].Trim();
                else if (line.Contains('=') && !line.StartsWith('#') && !line.StartsWith(';'))
                    rs[$"{section}.{line[..line.IndexOf('=')].Trim()}"] = line[(line.IndexOf('=') + 1)..].Trim();
            }
            return rs;
        }
    }
}
