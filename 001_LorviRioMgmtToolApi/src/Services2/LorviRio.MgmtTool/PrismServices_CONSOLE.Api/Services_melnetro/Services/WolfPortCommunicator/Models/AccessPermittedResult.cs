namespace LorviRio.MgmtTool.Api.Services.RallaRenCommunicator;

public enum AccessPermittedResult : byte
{
    ConnectionFailed,
    CommunicationError,
    Denied,
    Granted,
    Denied_SIPActive,
    Denied_EthernetModeOff,
    Denied_AdminPINRequired
}
