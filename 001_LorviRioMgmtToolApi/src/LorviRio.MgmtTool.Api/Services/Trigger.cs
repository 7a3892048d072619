/*
 * Lists named trigger values covering display states, restarts, busy and cancel, and firmware
 * download and programming, plus alias names.
 */
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Security.Cryptography;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services;
using LorviRio.MgmtTool.Api.Services.DeviceHub.Onboarding;
using LorviRio.MgmtTool.Api.Services.Discovery;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services;

public enum Trigger
{
    AdminMessageShowing,
    Presenting,
    Idle,
    ScreenOff,
    Standby,
    OfflinePending,
    Evaluate,
    Restart,
    Restarting,
    ConnectedDeviceRestarting,
    FirmwareDownloading,
    FirmwareProgramming,
    ConnectedDeviceFirmwareUpload,
    ConnectedDeviceFirmwareProgramming,
    FirmwareUpdateSubComponent,
    Busy,
    Cancel,
    EvaluateByPush,
    WaitingForFirmwareDownload,

    // names used by the callers (same values)
    AdmMsgOn = AdminMessageShowing,
    /// <summary>
    /// An alias shares the value of the member it names, so it compares equal to that member and
    /// cannot share a switch with it as a second case label; AdmMsgOff equals EvaluateByPush, 17.
    /// </summary>
    AdmMsgOff = EvaluateByPush,
    Start = Presenting,
    ScreenOn = Evaluate,
    PowerTurningOff = Restart,
    /// <summary>
    /// PowerTurningOff and Shutdown both equal Restart, 7; ToString on such a value may return any
    /// of the names that share it.
    /// </summary>
    Shutdown = Restart,
    ShuttedDown = Restarting,
    VZConnectedOff = ConnectedDeviceRestarting,
    Disconnected = ConnectedDeviceRestarting,
    FirmwareUploading = FirmwareDownloading,
    UploadingFW = FirmwareDownloading,
    FirmwareUploadingVZ = ConnectedDeviceFirmwareUpload,
    UploadingHubFW = ConnectedDeviceFirmwareUpload,
    ProgrammingFW = FirmwareProgramming,
    FirmwareProgrammingVZ = ConnectedDeviceFirmwareProgramming,
    ProgrammingHub = ConnectedDeviceFirmwareProgramming,
}
