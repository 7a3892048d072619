/*
 * A firmware entry from the management API; after fetching, FpMgmtHttpClient strips a leading v
 * from Version and lowercases Compatibles.
 */
using System.Collections.Generic;

namespace LorviRio.MgmtTool.Shared.FPMgmt.Model;

public class ApiFirmwareInfo
{
    public List<string> Compatibles { get; set; }
    public string Version { get; set; }
    public string Build { get; set; }
    public string VerityHash { get; set; }
    public string DownloadPath { get; set; }
}
