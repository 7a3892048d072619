namespace LorviRio.MgmtTool.Api.Exceptions
{
    /// <summary>
    /// Exception indicating that the device type is unknown
    /// </summary>
    public class UnknownDeviceTypeException : Exception
    {
        /// <summary>
        /// Only a message constructor exists, so no inner exception can be attached.
        /// </summary>
        public UnknownDeviceTypeException(string message) : base(message)
        {
        }
    }
}
