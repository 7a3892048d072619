using System.Threading;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;

/// <summary>
/// Per-connection state. Only Type is set on construction; DeviceId, Token and Url stay null until
/// something assigns them.
/// </summary>
public class ConnectionContext
{
    public ConnectionContext(WebSocketType type)
    {
        Type = type;
    }
    
    /// <summary>
    /// From which device this connection is.
    /// </summary>
    public WebSocketType Type { get; set; }
    
    /// <summary>
    /// This device's id.
    /// </summary>
    public string? DeviceId { get; set; }
    
    /// <summary>
    /// Token which is used for inderection-access with this device.
    /// </summary>
    public Firmware.Models.WebUiToken? Token { get; set; }

    /// <summary>
    /// Where should it request the firmware.
    /// </summary>
    public string? Url { get; set; }

    /// <summary>
    /// To stop this connection.
    /// </summary>
    public CancellationTokenSource CancellationTokenSource { get; set; }
}
