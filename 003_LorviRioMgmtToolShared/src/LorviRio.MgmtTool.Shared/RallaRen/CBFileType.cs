namespace LorviRio.MgmtTool.Shared.RallaRen
{
    /// <summary>
    /// File requested by a download start command
    /// </summary>
    public enum CBFileType : byte
    {
        Log = 0
    }
}
