/*
 * Reads the first worksheet of a spreadsheet stream and builds a whitelist with one MAC address
 * per device serial. Rows whose first cell is not an integer, such as a header, are skipped, and
 * rows without a valid MAC are dropped.
 */
using ExcelDataReader;
using System.Text.RegularExpressions;
using LorviRio.MgmtTool.Api.Interfaces;

namespace LorviRio.MgmtTool.Api.Services.Firmware
{
    public class DeviceWhitelist {
        public int                            Serial { get; set; }
        public List<string>                 Macs { get; set; } = [];
    }

    public class MacListParser : MtBaseService, IMacListParser
    {
        public MacListParser(ILogger<MacListParser> logger)
            : base(logger)
        {
        }
        public List<DeviceWhitelist> ParseMacList(Stream stream)
        {
            var rs = new List<DeviceWhitelist>();

            using var reader = ExcelReaderFactory.CreateReader(stream);
            var       result = reader.AsDataSet();
            var       table  = result.Tables[0];

            for (var i = 0; i < table.Rows.Count; i++)
            {
                if (!int.TryParse(table.Rows[i][0].ToString(), out var serial))
                    continue;
                
                var listElement = new DeviceWhitelist {Serial = serial};
                // Scans the later columns for the first cell that matches six hex pairs; after one
                // MAC is stored, all other cells are ignored, and invalid cells before it only log
                // a warning.
                for (var j = 1; j < table.Columns.Count; j++)
                {
                    var str = table.Rows[i][j].ToString()!;
                    if (string.IsNullOrEmpty(str))
                        continue;
                    if (listElement.Macs.Any())
                        continue;

                    // Dashes become colons, e.g. AA-BB-CC-DD-EE-FF gives AA:BB:CC:DD:EE:FF; mixed
                    // separators also match.
                    if (Regex.IsMatch(str, "^([0-9A-Fa-f]{2}[:-]){5}([0-9A-Fa-f]{2})$"))
                        listElement.Macs.Add(str.Replace("-", ":"));
                    else
                        _logger.LogWarning($"Line {i}: Cannot parse <{str}> as mac address");
                }

                if (listElement.Macs.Any())
                    rs.Add(listElement);
            }

            return rs;
        }
    }
}
