using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Security.Cryptography;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Services;
using LorviRio.MgmtTool.Api.Services.DeviceHub.Onboarding;
using LorviRio.MgmtTool.Api.Services.Discovery;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Extensions;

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
}
