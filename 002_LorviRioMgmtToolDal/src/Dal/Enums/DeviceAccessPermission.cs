namespace LorviRio.MgmtTool.Dal.Enums;

public enum DeviceAccessPermission
{
    Undefined,

    Granted,
    Denied,
    Reconnected
}
