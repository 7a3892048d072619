namespace LorviRio.MgmtTool.Api.Interfaces
{
    /// <summary>
    /// A service that is triggerd by other events like an external event or by a timer. It can not be triggered by another service !
    /// </summary>
    public interface ITriggeredService
    {
        /// <summary>
        /// Returns void, so callers get no result or completion signal.
        /// </summary>
        public void Trigger();
    }
}
