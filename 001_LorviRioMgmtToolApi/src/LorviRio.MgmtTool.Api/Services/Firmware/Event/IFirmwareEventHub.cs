/*
 * Declares publish and subscribe for firmware version changes: PublishVersionUpdate takes a
 * firmware type number and a version string, and each subscription returns an IDisposable handle.
 */
using LorviRio.MgmtTool.Api.Models;

namespace LorviRio.MgmtTool.Api.Services.Firmware.Event;

public interface IFirmwareEventHub
{
    IDisposable SubscribeVersionUpdates(Action<VersionChangedModel> handler); // nur Event
    /// <summary>
    /// This overload also takes a callback for when the stream completes.
    /// </summary>
    IDisposable SubscribeVersionUpdates(
        Action<VersionChangedModel> handler,
        Action onCompleted);

    void PublishVersionUpdate(int fwType, string version);
}
