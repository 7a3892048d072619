using System.Buffers.Binary;
using System.Text;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Dal.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Services.Firmware.Parsers
{
    /// <summary>
    /// Reads the binary information at the start of a .wgz firmware file. Layout (integers big-endian):
    /// <code>
    /// offset 0  4 bytes  magic "WGZ1"
    /// offset 4  2 bytes  FWType
    /// offset 6  2 bytes  FWGroup
    /// offset 8  three strings, each 1 byte length + UTF-8 text: version ("1.48a"), build number, device type names (comma separated, e.g. "CB,CPM")
    /// then      the firmware image, sent to the device as it is
    /// </code>
    /// </summary>
    public class FWFileWgzParser
    {
        private static readonly byte[] Magic = "WGZ1"u8.ToArray();
        private readonly ILogger<FWFileWgzParser> _logger;

        public FWFileWgzParser(ILogger<FWFileWgzParser> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Returns the information of a wgz file, or null if the file has none
        /// </summary>
        /// <param name="path">file to read</param>
        /// <param name="originalName">file name to use instead of the name of <paramref name="path"/> (e.g. of an upload)</param>
        public FWFile GetFWFileInfo(string path, string originalName = null)
        {
            try
            {
                using var reader = new BinaryReader(File.OpenRead(path));
                if (!reader.ReadBytes(Magic.Length).SequenceEqual(Magic))
                    return null;

                var fwType = BinaryPrimitives.ReadUInt16BigEndian(reader.ReadBytes(2));
                var fwGroup = BinaryPrimitives.ReadUInt16BigEndian(reader.ReadBytes(2));
                var version = ReadString(reader);
                var build = ReadString(reader);
                var deviceTypes = ReadString(reader).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                return new FWFile(Path.GetFileName(originalName ?? path), version, fwType, fwGroup, Path.GetDirectoryName(Path.GetFullPath(path)),
                    [.. deviceTypes], VersionActuality.Unknown, build);
            }
            catch (Exception e) when (e is IOException or ArgumentOutOfRangeException)
            {
                _logger.LogDebug(e, "<{path}> is no wgz file", path);
                return null;
            }
        }

        private static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadByte();
            var bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
                throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
