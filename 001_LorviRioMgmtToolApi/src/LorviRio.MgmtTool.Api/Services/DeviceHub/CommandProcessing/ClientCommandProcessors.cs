/*
 * Defines the common shape of device command processors and a correlator that hands a device's
 * reply to the caller waiting for it. Replies and waiters meet on a string id built from device id
 * and session id. Whichever side arrives first, the reply through Process or the waiter through
 * GetCommandResponse, creates the shared queue item, so their order does not matter. The waiter
 * removes and disposes the item after its wait, whether or not a reply arrived.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Shared.RallaRen;
using LorviRio.MgmtTool.Api.Extensions;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.CommandProcessing
{
  public abstract class ClientCommandProcessorBase
  {
    public abstract Cmd Command { get; }

    public abstract Task<bool> Process(RawResult result, RallaRenCommand command, int socketId, string deviceId);
  }

  /// <summary>
  /// Software responses with the specified request value
  /// </summary>
  public class ResponseQueueItem
  {
    public AutoResetEvent Signal { get; set; }
    public RawResult Result;
  }
  public class CommandResponseProcessor : ClientCommandProcessorBase
  {
    private readonly ConcurrentDictionary<string, ResponseQueueItem> _responseQueue;

    /// <summary>
    /// Placeholder; CommandResponseProcessor handles any cmds returned with sessionid != 0
    /// </summary>
    public override Cmd Command => Cmd.INVALID;

    public CommandResponseProcessor()
    {
      _responseQueue = new ConcurrentDictionary<string, ResponseQueueItem>();
    }

    /// <summary>
    /// ID unique through device and session
    /// </summary>
    private string GetResponseId(string deviceId, int? sessionId)
    {
      // A null session counts as 0; for example, device "A1" with no tag gives "A1-0", the same id
      // as an explicit session 0.
      return $"{deviceId}-{sessionId ?? 0}";
    }

    public override Task<bool> Process(RawResult result, RallaRenCommand cmd, int socketId, string deviceId)
    {
      var id = GetResponseId(deviceId, cmd.GetTag());
      // If no waiter has registered yet, the item is created here and its auto-reset signal stays
      // set until one waiter consumes it.
      var item = _responseQueue.GetOrAdd(id, _ => new ResponseQueueItem { Signal = new AutoResetEvent(false) });

      //Store the op result in the queue.
      item.Result = result;
      item.Signal.Set();
      return Task.FromResult(true);
    }

    public async Task<RawResult> GetCommandResponse(string deviceId, int sessionId, CancellationToken cancellationToken)
    {
      RawResult result = null;
      var queueItemId = GetResponseId(deviceId, sessionId);

      var queueItem = _responseQueue.GetOrAdd(queueItemId, _ => new ResponseQueueItem { Signal = new AutoResetEvent(false)});
      // When the wait does not succeed, result stays null and the caller gets a failed RawResult.
      var success = await queueItem.Signal.WaitOneAsync(cancellationToken);
      if (success)
        result = queueItem.Result;

      // Removal happens on both paths, so a later reply with the same id starts with a fresh item.
      _responseQueue.TryRemove(queueItemId, out var removedItem);
      removedItem?.Signal.Dispose();
      // Callers never receive null; a missed reply becomes new RawResult(false).
      return result ?? new RawResult(false);
    }
  }
}
