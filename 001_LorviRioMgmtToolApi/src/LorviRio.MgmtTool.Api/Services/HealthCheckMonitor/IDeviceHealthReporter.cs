/*
 * Declares a cancellable Start and calls that record a device, by serial number, going offline or
 * online.
 */
namespace LorviRio.MgmtTool.Api.Services.HealthCheckMonitor
{
    public interface IDeviceHealthReporter
    {
        Task Start(CancellationToken cancellationToken);
        void TrackOfflineTransition(string serialNumber);
        void TrackOnlineTransition(string serialNumber);
    }
}
