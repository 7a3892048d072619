using System;
using System.Threading;

namespace LorviRio.MgmtTool.Api.Interfaces;
public interface ILifetimeService : ITriggeredService {
    /// <summary>
    /// Signals shutdwon
    /// </summary>
    CancellationToken CancellationToken { get; }
    void Stop();
    /// <summary>
    /// Registers an action; the shutdown signal itself is CancellationToken above.
    /// </summary>
    void Register(Action act);
    /// <summary>
    /// Returns true when a application graceful shutdown was triggered, otherwise false
    /// </summary>
    bool IsShutdownSignaled { get; }
}
