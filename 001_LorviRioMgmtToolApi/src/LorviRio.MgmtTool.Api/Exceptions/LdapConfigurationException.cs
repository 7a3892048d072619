namespace LorviRio.MgmtTool.Api.Exceptions
{
    /// <summary>
    /// Exception occured during ldap communication due to wrong LDAP settings.
    /// </summary>
    public class LdapConfigurationException : Exception
    {
        /// <summary>
        /// There is no inner-exception constructor, so the underlying LDAP error cannot be chained.
        /// </summary>
        public LdapConfigurationException(string message)
            : base(message)
        {
        }
    }
}
