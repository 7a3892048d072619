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
    Err_SIPAuthRequired = -10
}
