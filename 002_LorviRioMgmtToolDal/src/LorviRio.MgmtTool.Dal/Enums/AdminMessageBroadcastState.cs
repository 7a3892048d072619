namespace LorviRio.MgmtTool.Dal.Enums;

/// <summary>
/// NotSent is 0, so a default or unset value reads as NotSent.
/// </summary>
public enum AdminMessageBroadcastState
{
    /// <summary>
    /// The message has not been sent to the device yet
    /// </summary>
    NotSent,

    /// <summary>
    /// The message was sent successfully 
    /// </summary>
    Success,

    /// <summary>
    /// The login to the device failed
    /// </summary>
    LoginFailed,

    /// <summary>
    /// The device was offline during the attempt to send the message
    /// </summary>
    Offline,

    /// <summary>
    /// The firmware version of the device doesn't support the Admin Message feature
    /// </summary>
    FwVersionInvalid,

    /// <summary>
    /// The Admin Message feature was cancelled or is disabled on the device
    /// </summary>
    AdminMessageDisabled,

    /// <summary>
    /// These share values with Success, FwVersionInvalid and AdminMessageDisabled; ToString may
    /// return either name.
    /// </summary>
    Sent = Success,
    FirmwareVersionInvalid = FwVersionInvalid,
    Disabled = AdminMessageDisabled,
}
