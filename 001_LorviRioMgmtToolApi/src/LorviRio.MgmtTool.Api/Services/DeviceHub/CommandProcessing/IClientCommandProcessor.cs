using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.CommandProcessing;

/// <summary>
/// A client command can receive a command or a result of a commmand the client sends to us
/// 
///
/// Importtant:
/// 
/// Do not send a response back to the client that is received by the rallaren communication engine is is handled there by the command queuing and awaiting mechanism
/// Override only if the command results need special handling
/// </summary>
public interface IClientCommandProcessor
{
    /// <summary>
    /// socketId and deviceId identify the sender. Per the summary, send no reply from here.
    /// </summary>
    Task<bool> Process(RawResult result, RallaRenCommand command, int socketId, string deviceId);

    /// <summary>
    /// Each implementation declares the one Cmd it processes.
    /// </summary>
    Cmd Command { get; }
}
