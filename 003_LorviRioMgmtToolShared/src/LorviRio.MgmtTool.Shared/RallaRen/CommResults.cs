/*
 * Result codes for device communication: zero for success and a negative value for each failure
 * kind. Besides the canonical NoError and Err_ members, many alias names are declared with the
 * same numeric value as a canonical member, so comparing against an alias behaves exactly like
 * comparing against that member. Busy, Timeout and IGNORE follow the aliases and are the only
 * members there with values of their own.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum CommResults
{
    NoError = 0,
    Err_Connection = -1,
    Err_Application = -2,
    Err_Protocol = -3,
    Err_NotSupported = -4,
    Err_USBStickAndView = -5,
    Err_AuthRequired = -6,
    Err_Streaming = -7,
    Err_PowerOff = -8,
    Err_SIPAuthBusy = -9,
    Err_SIPAuthRequired = -10,

    // Names used by the callers
    OK = NoError, Ok = NoError, Success = NoError, Successful = NoError, SUCCESS = NoError, COMM_OK = NoError,
    /// <summary>
    /// Because aliases share a value, Enum.ToString on such a value may print any of its names
    /// rather than the canonical one.
    /// </summary>
    CB_OK = NoError, eOk = NoError, None = NoError, CommResultOk = NoError,
    ConnectionFailed = Err_Connection, ConnFailed = Err_Connection, NoConnection = Err_Connection, E_COMMUNICATION = Err_Connection,
    CommunicationError = Err_Protocol, CommError = Err_Protocol,
    GenericError = Err_Application, UnkwonError = Err_Application, ErrorSystem = Err_Application, ProcessingError = Err_Application,
    NOK = Err_Application, InvalidParameterValue = Err_Application, QueryFailed = Err_Application,
    ErrorInvalidReply = Err_Application, ErrorReplyVerification = Err_Application, ErrorParsing = Err_Application,
    InvalidFormat = Err_Application, ErrorInsufficentResponseDataCount = Err_Application, eErrResponseMask = Err_Application,
    CB_INVALID_DATA_DEV = Err_Application, CB_INVALID_DATA_INV = Err_Application,
    CommandNotSupported = Err_NotSupported,
    DeviceNotLoggedIn = Err_AuthRequired, NoLogin = Err_AuthRequired, AccessDenied = Err_AuthRequired,
    AuthCBMustBeAdmin = Err_AuthRequired, InvalidSessionId = Err_AuthRequired,
    Denied_SIPActive = Err_SIPAuthBusy,
    CommandUnreachable = Err_SIPAuthRequired,

    Busy = -11,
    Timeout = -12,
    /// <summary>The result does not matter</summary>
    IGNORE = -13
}
