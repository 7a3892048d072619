/*
 * Declares refreshing firmware metadata, read-only WGZ and RAUCB metadata lists, and parsing a
 * path into an FWFile.
 */
using LorviRio.MgmtTool.Api.Models;

namespace LorviRio.MgmtTool.Api.Services.Firmware.Metadata;

public interface IFirmwareMetadataProvider
{
    Task RefreshAsync(CancellationToken ct = default);
    FWFile Parse(string path);

    // optionale Getter, falls extern benötigt
    IReadOnlyList<FWFileMeta> MetaStoreWGZ { get; }
    IReadOnlyList<FWFileMeta> MetaStoreRAUCB { get; }
}
