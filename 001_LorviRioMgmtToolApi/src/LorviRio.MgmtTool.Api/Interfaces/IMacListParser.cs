/*
 * Parses a MAC list stream into DeviceWhitelist entries.
 */
using System.Collections.Generic;
using System.IO;
using LorviRio.MgmtTool.Api.Services.Firmware;

namespace LorviRio.MgmtTool.Api.Interfaces;

public interface IMacListParser {
    List<DeviceWhitelist> ParseMacList(Stream stream);
}
