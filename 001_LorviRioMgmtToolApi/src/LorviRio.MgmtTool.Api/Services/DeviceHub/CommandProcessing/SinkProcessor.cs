/*
 * Consumes device commands that no other processor handles: it logs them at trace level and
 * reports them as handled.
 */
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.CommandProcessing;

/// <summary>
/// Takes the commands of devices that no processor handles, and drops them
/// </summary>
public class SinkProcessor : ClientCommandProcessorBase
{
    private readonly ILogger<SinkProcessor> _logger;

    /// <summary>
    /// This processor has no command of its own, and reading Command throws.
    /// </summary>
    public override Cmd Command => throw new NotSupportedException();

    public SinkProcessor(ILogger<SinkProcessor> logger)
    {
        _logger = logger;
    }

    public override Task<bool> Process(RawResult result, RallaRenCommand command, int socketId, string deviceId)
    {
        // Only the first 20 bytes of the data are logged.
        _logger.LogTrace("/S={serial}/SC={socketId} No processor for command <{cmd}>, dropped: {data}",
            deviceId, socketId, (Cmd)command.Command, BinaryHelper.ByteArrayToString(result.Data, 20));
        // Returning true marks the command as handled even though it is discarded.
        return Task.FromResult(true);
    }
}
