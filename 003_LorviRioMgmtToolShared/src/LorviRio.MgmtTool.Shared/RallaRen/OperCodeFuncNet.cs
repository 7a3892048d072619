namespace LorviRio.MgmtTool.Shared.RallaRen
{
    /// <summary>
    /// Headers of the settings transfer commands
    /// </summary>
    public enum OperCodeFuncNet : ushort
    {
        /// <summary>
        /// SET, 2-byte header, 2-byte command, 4-byte length (settings archives exceed 64 kB)
        /// </summary>
        oCSet = 0x0B01,

        /// <summary>
        /// GET of the transfer status, 2-byte command
        /// </summary>
        oCTransStatus = 0x08
    }
}
