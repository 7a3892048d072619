/*
 * Declares the registry of open WebSockets, each known by an int socket id, and the links between
 * them: a UI socket and a CB socket are paired through Connect, and Login ties a socket to a
 * device id and MAC address. Lookups run both ways, from socket to id, device or MAC and from
 * device id to socket, and the registry also tracks login and onboarding state, busy periods and
 * whether a socket may send a given client command.
 */
using System.Net.WebSockets;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;

public interface IWebSocketConnectionManager
{
    void AddSocket(WebSocket socket, ConnectionContext context);

    Task RemoveSocket(int socketId);

    WebSocket? GetSocket(int socketId);

    /// <summary>
    /// Both linked-socket lookups are nullable, so callers must check the result before sending;
    /// the UI lookup also takes a tag.
    /// </summary>
    WebSocket? GetConnectedCbSocket(int socketId);

    WebSocket? GetConnectedUiSocket(int socketId, int tag);

    string GetMacAddress(WebSocket socket);
    int GetSocketId(WebSocket socket);

    bool IsCbUi(WebSocket socket);

    bool IsDeviceConnected(string deviceId);
    bool IsLoggedIn(WebSocket socket);
    bool IsOnboarded(WebSocket socket);

    IEnumerable<WebSocket> GetConnectedSockets(int socketId);

    List<WebSocket> GetAllSockets();

    void Login(int socketId, string deviceId, string macAddress);
    Task RequestReconnect(WebSocket socket, CancellationToken cancellationToken, RallaRenErrors error);
    void Connect(WebSocket uiSocket, WebSocket cbSocket);

    /// <summary>
    /// Called with no second argument, this sets the state to Onboarded.
    /// </summary>
    void UpdateOnboardingState(int socketId, OnboardingState onboarding = OnboardingState.Onboarded);

    /// <summary>
    /// The Try lookups return a bool together with an out value, so check the bool before using
    /// that value.
    /// </summary>
    bool TryGetDeviceId(WebSocket socket, out string deviceId);
    bool TryGetDeviceIdOrConnectedDeviceId(WebSocket socket, out string deviceId);

    bool TryGetSocket(string deviceId, out WebSocket socket);
    void HandleDeviceDeletion(string serialNumber);
    void SetDeviceSocketMap(string deviceId, int socketId);
    void ClearDeviceSocketMap(string deviceId);

    bool TryGetSocketId(string deviceId, out int socketId);
    bool TryGetVLinkProUrl(string deviceId, out string vLinkProUrl);

    bool CanOnboardDevice(string serialNumber);

    ValueTask ValidateSocket(WebSocket socket, CancellationToken cancellationToken);
    bool AcceptClientCommand(WebSocket socket, Cmd command);
    void CancelSocketListening(int socketId);

    /// <summary>
    /// busyUntil is an absolute DateTime, not a duration.
    /// </summary>
    void SetBusy(int socketId, DateTime busyUntil);
}
