/*
 * Forwards a received frame unchanged to the CB socket connected to the given socket id,
 * optionally writing a trace line first. Unlike the other processors, it has no command of its own
 * and does not declare IClientCommandProcessor.
 */
using System.Net.WebSockets;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.CommandProcessing;

public class ProxyProcessor : ClientCommandProcessorBase
{
    private readonly ILogger<ProxyProcessor> _logger;
    private readonly IWebSocketConnectionManager _connectionManager;
    private readonly DeviceManagementConfig _devMgntConfig;
    private readonly IOptionsMonitor<LoggingConfig> _loggingOptionsMonitor;

    /// <summary>
    /// Reading Command throws NotSupportedException, so this processor cannot be looked up by
    /// command code.
    /// </summary>
    public override Cmd Command => throw new NotSupportedException();

    public ProxyProcessor(ILogger<ProxyProcessor> logger, IWebSocketConnectionManager webSocketConnectionManager, IOptions<DeviceManagementConfig> devMgntConfig, IOptionsMonitor<LoggingConfig> loggingOptionsMonitor)
    {
        _logger = logger;
        _connectionManager = webSocketConnectionManager;
        _devMgntConfig = devMgntConfig.Value;
        _loggingOptionsMonitor = loggingOptionsMonitor;
    }

    public override async Task<bool> Process(RawResult result, RallaRenCommand command, int socketId, string deviceId)
    {
        // Returns false when no connected CB socket exists for socketId, so the caller can tell
        // the frame was not forwarded.
        if (_connectionManager.GetConnectedCbSocket(socketId) is { } cbSocket)
        {
            // The Rallaren logging flag is read through the options monitor on every call, so
            // changed settings take effect without rebuilding this processor.
            if (_loggingOptionsMonitor.CurrentValue.Rallaren)
            {
                string log = $"vLinkPro->CB_{deviceId}: {BinaryHelper.ByteArrayToString(result.Data, 20)} ({result.Data.Length}) Tag: {BinaryHelper.ByteArrayToString(command.GetTagArray(), 20)}";
                _logger.LogTrace("/S={serial} SeqTrace: " + log, deviceId);
            }

            // The whole frame is sent as one binary message that is cancelled after
            // CommunicationTimeout. The token source is disposed when the send ends.
            using (var cts = new CancellationTokenSource(_devMgntConfig.CommunicationTimeout))
            {
                await cbSocket.SendAsync(new ArraySegment<byte>(result.Data), WebSocketMessageType.Binary, true, cts.Token);
            }
            return true;
        }

        return false;
    }
}
