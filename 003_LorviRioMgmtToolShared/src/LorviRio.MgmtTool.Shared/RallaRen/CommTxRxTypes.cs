namespace LorviRio.MgmtTool.Shared.RallaRen
{
    /// <summary>
    /// Message types (headers) of the VZ2 protocol
    /// </summary>
    public enum CommTxRxTypes : ushort
    {
        /// <summary>
        /// SET with a 2-byte command
        /// </summary>
        WT_0009 = 0x0009
    }
}
