/*
 * Broadcasts firmware version changes through a Reactive Extensions subject. Each
 * PublishVersionUpdate call creates a VersionChangedModel and pushes it to every handler
 * subscribed at that moment. A plain Subject does not replay earlier values to later subscribers,
 * and disposing the returned IDisposable ends a subscription.
 */
using System;
using System.Reactive.Subjects;
using LorviRio.MgmtTool.Api.Models;

namespace LorviRio.MgmtTool.Api.Services.Firmware.Event
{
    public class FirmwareEventHub : IFirmwareEventHub
    {
        private readonly Subject<VersionChangedModel> _subject = new();

        public IDisposable SubscribeVersionUpdates(Action<VersionChangedModel> handler)
        {
            return _subject.Subscribe(handler);
        }

        public IDisposable SubscribeVersionUpdates(
            Action<VersionChangedModel> handler,
            Action onCompleted)
        {
            return _subject.Subscribe(handler, onCompleted);
        }

        public void PublishVersionUpdate(int fwType, string version)
        {
            _subject.OnNext(new VersionChangedModel(fwType, version));
        }
    }
}
