/*
 * Tells the two kinds of socket apart: CB and UI.
 */
namespace LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;

public enum WebSocketType
{
    CB,
    UI,
}
