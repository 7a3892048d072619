namespace LorviRio.MgmtTool.Api.Exceptions
{
    /// <summary>
    /// Exception used when a device profile contains invalid settings (e.g. value not contained in the options list)
    /// </summary>
    public class SettingsParseException : Exception
    {
        /// <summary>
        /// Provides the three usual constructors, so a lower-level parse error can be wrapped as
        /// innerException.
        /// </summary>
        public SettingsParseException() : base() { }

        public SettingsParseException(string message) : base(message) { }

        public SettingsParseException(string message, Exception innerException) : base(message, innerException) { }
    }
}
