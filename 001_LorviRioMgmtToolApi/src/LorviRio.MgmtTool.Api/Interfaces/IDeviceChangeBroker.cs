namespace LorviRio.MgmtTool.Api.Interfaces
{
    /// <summary>
    /// Scans for device state changes in external services
    /// </summary>
    public interface IDeviceChangeBroker
    {
        /// <summary>
        /// The scanning described above starts from this call.
        /// </summary>
        void Init();
    }
}
