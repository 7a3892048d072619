namespace LorviRio.MgmtTool.Api.Services.ActionProcessing.FwUpdate;

/// <summary>
/// A byte range of a file download, both ends included; End null: up to the end of the file (an open HTTP range)
/// </summary>
public record DownloadRange(long Start, long? End)
{
    public long Length => End.HasValue ? End.Value - Start + 1 : 0;
}
