/*
 * Device operating states as bit flags, so a state value can carry several conditions at once,
 * such as Busy plus DownloadingFW. The base members each own one bit, the names after the existing
 * comment reuse those bits, and the two Mask_ members combine several bits for group tests. Alias
 * pairs are identical values, so switches cannot list both names of a pair.
 */
namespace LorviRio.MgmtTool.Dal.Enums;

[Flags]
public enum OperatingState
{
    None = 0,
    /// <summary>
    /// Shifts start at 1, so bit value 1 is never used: None is 0, Idle is 2, Busy is 4 and
    /// PendingDownload is 262144.
    /// </summary>
    Idle							= 1 <<	1,
    Busy							= 1 <<	2,
    ScreenOff						= 1 <<	3,
    Standby							= 1 <<	4,
    Restarting						= 1 <<	5,
    RestartPending					= 1 <<	6,
    OfflinePending					= 1 <<	7,
    DownloadingFW					= 1 <<	8,
    ProgrammingFW					= 1 <<	9,
    ErasingOldFW					= 1 <<	10,
    CBVZRestarting					= 1 <<	11,
    CBVZDownloadingFW				= 1 <<	12,
    CBVZProgrammingFW				= 1 <<	13,
    CBVZErasingOldFW				= 1 <<	14,
    Presenting						= 1 <<	15,
    AdminMessageDisplay				= 1 <<	16,
    UpdatingSubComponentFW          = 1 <<  17,
    PendingDownload                 = 1 <<  18, 
    
    // names used by the services and state machine (same values)
    UninitializedState = None,
    /// <summary>
    /// HasFlag(Online), HasFlag(Ready) and HasFlag(Idle) give the same result, since all three
    /// equal 2.
    /// </summary>
    Unknown = None,
    Online = Idle,
    Ready = Idle,
    Running = Idle,
    Active = Idle,
    InfotainmentMode = Idle,
    Off = ScreenOff,
    Kiosk = Standby,
    Restart = RestartPending,
    PotentiallyOffline = OfflinePending,
    FirmwareDownloading = DownloadingFW,
    FirmwareProgramming = ProgrammingFW,
    ConnectedDeviceRestarting = CBVZRestarting,
    ConnectedDeviceFirmwareUploading = CBVZDownloadingFW,
    ConnectedDeviceFirmwareProgramming = CBVZProgrammingFW,
    Publishing = Presenting,
    AdminMessageShowing = AdminMessageDisplay,
    FirmwareUpdateSubComponent = UpdatingSubComponentFW,
    WaitingForFirmwareDownload = PendingDownload,

    //COMPOUND STATES
    Mask_SkipStateFromDeviceDiscovery = Busy | RestartPending | DownloadingFW | ProgrammingFW | ErasingOldFW | CBVZRestarting | CBVZDownloadingFW | CBVZProgrammingFW | CBVZErasingOldFW,
    /// <summary>
    /// Both masks are multi-bit, so HasFlag(mask) requires every bit while (state &amp; mask) != 0
    /// finds any one. Example: Idle | Busy = 6, and 6 &amp; Mask_SkipStateFromDeviceDiscovery = 4,
    /// which is non-zero. Mask_Responding leaves out Standby, Restarting, Presenting,
    /// AdminMessageDisplay and PendingDownload.
    /// </summary>
    Mask_Responding = Idle | Busy | ScreenOff | RestartPending | OfflinePending | DownloadingFW | ProgrammingFW | ErasingOldFW | CBVZRestarting | CBVZDownloadingFW | CBVZProgrammingFW | CBVZErasingOldFW | UpdatingSubComponentFW
}
