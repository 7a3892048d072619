namespace LorviRio.MgmtTool.Shared.RallaRen
{
    /// <summary>
    /// Headers of commands addressed to a device part
    /// </summary>
    public enum DeviceAddress : ushort
    {
        /// <summary>
        /// GET with a 2-byte command
        /// </summary>
        VZ2IP = 0x08
    }
}
