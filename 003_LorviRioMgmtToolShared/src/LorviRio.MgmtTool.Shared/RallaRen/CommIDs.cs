namespace LorviRio.MgmtTool.Shared.RallaRen
{
    /// <summary>
    /// Command ids of the VZ2 protocol
    /// </summary>
    public enum CommIDs : ushort
    {
        SYS_LOGIN_LEVEL = (ushort)Cmd.VZ2_LoginLevel
    }
}
