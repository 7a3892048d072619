using System.DirectoryServices.Protocols;

namespace LorviRio.MgmtTool.Api.Models {

    /// <summary>
    /// Return model from <see cref="LdapConnector.GetConnectedDeviceData"/>
    /// </summary>
    public class ConnectedDeviceData
    {
        /// <summary>
        /// <c>FALSE</c> if an exception was thrown in <see cref="LdapConnector.GetConnectedDeviceData"/>.
        /// <para><c>TRUE</c> otherwise.</para>
        /// </summary>
        public bool DataCollected { get; private set; }

        /// <summary>
        /// Got from <see cref="SearchResultEntry.Attributes"/>
        /// </summary>
        public string FWVersion { get; set; }

        /// <summary>
        /// Got from <see cref="SearchResultEntry.Attributes"/>
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Got from <see cref="SearchResultEntry"/> (<seealso cref="SearchResultEntry.Attributes"/>).
        /// Value of query is <see cref="DeviceConstants.Ldap.IpV4Address">'ipv4LinkLocalAddress'</see> or <see cref="DeviceConstants.Ldap.IpV6Address">'ipv6Address'</see>
        /// </summary>
        public string IpAddress { get; set; }

        /// <summary>
        /// Got from <see cref="SearchResultEntry.Attributes"/>
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// JQ filter from <see cref="DeviceConstants.Ldap.PowerState"/> was <c>TRUE</c>
        /// </summary>
        public bool IsOn { get; set; }

        /// <summary>
        /// DataCollected can only be set here. The other properties stay null or false until the
        /// caller fills them in, and that includes the case where success is false.
        /// </summary>
        public ConnectedDeviceData(bool success)
        {
            DataCollected = success;
        }
    }
}
