/*
 * Loads the firmware list XML from a local path and turns each Firmware element into an FWFile.
 * Each file's url is built from BaseUrl and FileName, and the list is sorted by FWType and then
 * newest version first. Any failure, from a missing file to a bad attribute, is logged and
 * reported as Success false without files instead of being thrown.
 */
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services.Firmware.Versioning;
using LorviRio.MgmtTool.Dal.Shared.Enums;

namespace LorviRio.MgmtTool.Api.Services.Firmware.Parsers
{
    /// <summary>
    /// Reads the firmware list XML (FirmwareManagement:ConfigXmlURL, stored at ConfigXmlLocal). Layout (the root name is free):
    /// <code>
    /// &lt;FirmwareVersions&gt;
    ///   &lt;BaseUrl&gt;http://host/fw/&lt;/BaseUrl&gt;
    ///   &lt;Firmware FWType="1" FWGroup="1" Version="1.48a" Build="20240101" FileName="CB_V1.48a.wgz"&gt;   (Build optional)
    ///     &lt;DeviceType&gt;CB&lt;/DeviceType&gt;   (one per device type name)
    ///   &lt;/Firmware&gt;
    /// &lt;/FirmwareVersions&gt;
    /// </code>
    /// The url of a file is BaseUrl + FileName.
    /// </summary>
    public class FWConfigXmlParser
    {
        private readonly ILogger<FWConfigXmlParser> _logger;

        public FWConfigXmlParser(ILogger<FWConfigXmlParser> logger)
        {
            _logger = logger;
        }

        public async Task<ParsedXmlConfigResult> ParseAndGetServerFWVersions(string path)
        {
            try
            {
                XElement doc;
                await using (var stream = File.OpenRead(path))
                    doc = await XElement.LoadAsync(stream, LoadOptions.None, CancellationToken.None);

                // Only the first BaseUrl found anywhere in the document counts. Without one, the
                // url is the FileName alone.
                var baseUrl = doc.Descendants("BaseUrl").FirstOrDefault()?.Value.Trim() ?? "";
                // A slash is appended so the FileName joins as a path segment: a base ending in
                // "fw" becomes "fw/".
                if (baseUrl.Length > 0 && !baseUrl.EndsWith('/'))
                    baseUrl += "/";

                // Descendants finds Firmware elements at any depth. FWType is required, because
                // its int cast throws when the attribute is missing and fails the whole list. A
                // missing FWGroup becomes 0 and a missing Build becomes null.
                var files = doc.Descendants("Firmware").Select(x => new FWFile(
                        (string)x.Attribute("FileName"),
                        (string)x.Attribute("Version"),
                        (int)x.Attribute("FWType"),
                        (int?)x.Attribute("FWGroup") ?? 0,
                        null,
                        [.. x.Elements("DeviceType").Select(d => d.Value.Trim())],
                        VersionActuality.Unknown,
                        (string)x.Attribute("Build"))
                    { Url = baseUrl + (string)x.Attribute("FileName") })
                    .OrderBy(x => x.FWType)
                    .ThenByDescending(x => FirmwareVersion.Parse(x.Version, x.BuildNumber), FirmwareVersionComparer.Instance)
                    .ToList();

                return new ParsedXmlConfigResult { Success = true, BaseUrl = baseUrl, Files = files };
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Cannot read firmware XML <{path}>", path);
                return new ParsedXmlConfigResult { Success = false };
            }
        }
    }
}
