/*
 * Device capabilities as bit flags, where each named member is a distinct power of two so a device
 * type's capabilities combine with bitwise OR into one int.
 */
namespace LorviRio.MgmtTool.Dal.Enums;

[Flags]
public enum DeviceTypeCapability
{
    /// <summary>
    /// None is zero, so x.HasFlag(None) is true for any x; check for "no capabilities" with x ==
    /// None instead.
    /// </summary>
    None = 0,
    /// <summary>
    /// Example: PowerUp | PowerDown | Reboot = 1 + 2 + 524288 = 524291, and (value &amp; Reboot) !=
    /// 0 tests one capability.
    /// </summary>
    PowerUp = 1,
    PowerDown = 2,
    WebInterface = 4,
    FirmwareUpdate = 8,
    FirmwareUpdateConnectedDevice = 16,
    SettingsBackup = 32,
    SettingsRestore = 64,
    SettingsTemplateCreate = 128,
    SettingsTemplateUpload = 256,
    ChangeDescription = 512,
    ChangeBoxNamen = 1024,
    ResetEULA = 2048,
    ChangeBackground = 4096,
    AddToWOLDevices = 8192,
    InstallFeaturePack = 16384,
    InstallSupportPack = 32768,
    DeviceInfo = 65536,
    OSDMenu = 131072,
    DownloadLogfile = 262144,
    Reboot = 524288,
    WakeOnLan = 1048576,
    BoxReplacement = 2097152,
    FeaturePackHandling = 4194304,
    BackupReplace = 8388608,
    TemplateActivation = 16777216,
    /// <summary>
    /// The highest bit used is 2^25, so further members still fit in an int up to 1 &lt;&lt; 30.
    /// </summary>
    TemplateConfiguration = 33554432
}
