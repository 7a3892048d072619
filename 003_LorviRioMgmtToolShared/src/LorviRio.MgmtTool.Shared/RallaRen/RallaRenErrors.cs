namespace LorviRio.MgmtTool.Shared.RallaRen;

/// <summary>
/// One byte per code. PowerOff takes 11 implicitly, so inserting a member before it shifts its
/// value.
/// </summary>
public enum RallaRenErrors : byte
{
    /// <summary>
    /// No error
    /// </summary>
    NoError = 0,

    /// <summary>
    /// Timeout occured while waiting for packet
    /// </summary>
    Timeout = 1,

    /// <summary>
    /// Invalid command received
    /// </summary>
    InvalidCommand = 2,

    /// <summary>
    /// Invalid parameter received in the request
    /// </summary>
    InvalidParameter = 3,

    /// <summary>
    /// Invalid packet length received
    /// </summary>
    InvalidLength = 4,

    /// <summary>
    /// FIFO overflow
    /// </summary>
    FIFOFull = 5,

    /// <summary>
    /// Firmware Update in progress!
    /// </summary>
    FWUpdateError = 6,

    /// <summary>
    /// Access denied! Authentication required.
    /// </summary>
    AccessDenied = 7,

    /// <summary>
    /// Authentication required
    /// </summary>
    AuthRequired = 8,

    /// <summary>
    /// Busy. Try again later.
    /// </summary>
    Busy = 9,

    /// <summary>
    /// Presentation auth required
    /// </summary>
    SIPAuthRequired = 10,

    /// <summary>
    /// Command denied, device in powersave mode
    /// </summary>
    PowerOff,

    // Names used by the callers
    WPE_uC_TIMEOUT = Timeout,
    WPE_NOT_ALLOWED = AccessDenied,
    WPE_NO_AUTH = AuthRequired,
    /// <summary>
    /// WPE_OPERATION_FAILED is the same value as Busy (9), so the two cannot be told apart.
    /// </summary>
    WPE_OPERATION_FAILED = Busy,
    /// <summary>
    /// WPE_CMD_UNREACHABLE shares 10 with SIPAuthRequired.
    /// </summary>
    WPE_CMD_UNREACHABLE = SIPAuthRequired,

    /// <summary>
    /// No reply received, the command was not executed
    /// </summary>
    WPE_NOT_EXECUTED = 0xFF
}
