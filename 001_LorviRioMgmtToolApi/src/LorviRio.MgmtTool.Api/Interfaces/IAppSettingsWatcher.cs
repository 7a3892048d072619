namespace LorviRio.MgmtTool.Api.Interfaces
{
    /// <summary>
    /// Just a trigger service to execute the constructor of the service X (DIFactory)
    /// </summary>
    public interface IAppSettingsWatcher
    {
        /// <summary>
        /// Resolving the service in order to call Init is what runs its constructor.
        /// </summary>
        void Init();
    }
}
