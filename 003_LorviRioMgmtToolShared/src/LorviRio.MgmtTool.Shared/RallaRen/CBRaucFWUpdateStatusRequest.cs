namespace LorviRio.MgmtTool.Shared.RallaRen
{
    /// <summary>
    /// Request type of the RAUC update status
    /// </summary>
    public enum CBRaucFWUpdateStatusRequest : byte
    {
        ComponentName = 0
    }
}
