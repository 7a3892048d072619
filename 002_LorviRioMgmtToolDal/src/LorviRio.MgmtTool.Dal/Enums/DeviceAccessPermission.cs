namespace LorviRio.MgmtTool.Dal.Enums;

/// <summary>
/// Undefined is 0, so default values read as Undefined, None or Unknown.
/// </summary>
public enum DeviceAccessPermission
{
    Undefined,

    Granted,
    Denied,
    Reconnected,

    // names used by the services (same values)
    None = Undefined,
    Unknown = Undefined,
    Allow = Granted,
    Full = Granted,
    Permitted = Granted,
    Restricted = Denied,
}
