namespace LorviRio.MgmtTool.Api.Exceptions
{
    /// <summary>
    /// Exception used when a device profile contains unknown features (features not implemented by this application)
    /// </summary>
    public class UnknownDeviceException : Exception
    {
        /// <summary>
        /// Provides the three usual constructors, so a causing error can be wrapped as
        /// innerException.
        /// </summary>
        public UnknownDeviceException() : base() { }

        public UnknownDeviceException(string message) : base(message) { }

        public UnknownDeviceException(string message, Exception innerException) : base(message, innerException) { }
    }
}
