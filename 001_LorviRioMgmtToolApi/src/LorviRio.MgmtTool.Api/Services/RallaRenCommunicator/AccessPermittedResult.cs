namespace LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;

/// <summary>
/// Stored as a byte. IPUnreachable is an alias for ConnectionFailed, value 0.
/// </summary>
public enum AccessPermittedResult : byte
{
    ConnectionFailed,
    CommunicationError,
    Denied,
    Granted,
    Denied_SIPActive,
    Denied_EthernetModeOff,
    Denied_AdminPINRequired,
    Offline,

    // name used by the callers (same value)
    IPUnreachable = ConnectionFailed,
}
