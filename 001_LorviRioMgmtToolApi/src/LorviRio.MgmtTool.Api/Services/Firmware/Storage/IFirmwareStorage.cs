/*
 * Declares committing a parsed firmware file from a temporary path, scanning local firmware files,
 * and deleting a file.
 */
using LorviRio.MgmtTool.Api.Models;

namespace LorviRio.MgmtTool.Api.Services.Firmware.Storage
{
    public interface IFirmwareStorage
    {
        string Commit(FWFile parsed, string tempPath, string origFileName);
        Task ScanLocalFirmwareFiles(CancellationToken ct = default);
        void Delete(FWFile file);
    }
}
