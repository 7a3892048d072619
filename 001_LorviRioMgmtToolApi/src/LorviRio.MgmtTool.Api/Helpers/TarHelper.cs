/*
 * Builds a gzip-compressed tar archive in memory from an extracted file list.
 */
using System;
using System.IO;
using SharpCompress.Common;
using SharpCompress.Writers.Tar;
using LorviRio.MgmtTool.Api.Models;

namespace LorviRio.MgmtTool.Api.Helpers
{
    public static class TarHelper
    {
        /// <summary>
        /// Packs the given files into a (gzip-compressed) tar archive
        /// </summary>
        public static MemoryStream CreateTar(ExtractedTar tar)
        {
            var ret = new MemoryStream();
            // Disposing the writer at the end of this block completes the archive before the
            // stream is rewound.
            using (var writer = new TarWriter(ret, new TarWriterOptions(CompressionType.GZip, true)))
            {
                foreach (var file in tar.Files)
                {
                    // A null content becomes an empty entry instead of failing.
                    var content = file.Content ?? Array.Empty<byte>();
                    writer.Write(file.Name, new MemoryStream(content), DateTime.Now, content.Length);
                }
            }

            // Rewound so the caller reads the archive from its start.
            ret.Position = 0;
            return ret;
        }
    }
}
