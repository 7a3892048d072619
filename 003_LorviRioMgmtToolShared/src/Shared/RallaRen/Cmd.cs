namespace LorviRio.MgmtTool.Shared.RallaRen;

public enum Cmd : ushort
{
    VZ_Model                            = 17,
    VZ_SerialNumber                     = 18,
    VZ_FWVersion                        = 19,

    VZ_ModelDisplay                     = 63,

    VZ_IPAddress                        = 113,
    VZ_Description                      = 26,
    VZ_BuildNumber                      = 28,
    VZ_SIPLoginState                    = 29,

    VZ_Power                            = 48,
    VZ_PowerDownMode                    = 57,
    VZ_EthernetMode                     = 116,

    VZ_FactoryReset                     = 159,
    VZ_FWUploadEraseFlash               = 176,
    VZ_FWUploadDataStart                = 177,
    VZ_FWUploadData                     = 178,
    VZ_FWUploadDataStop                 = 179,
    VZ_FWDowngrade                      = 180,
    VZ_SessionID                        = 211,
    VZ_Login                            = 212,
    VZ_FeaturePacks                     = 7,

    VZ_SystemSettingsBackupAndRestore   = 206,

    VZ2_StandbyMode                     = 0x4410,         //17424
    VZ2_PowerOff                        = 0x4100,         //16640
    VZ2_FWUpdateStatus                  = 0x401D,         //16413
    VZ2_FWUpdateProgress                = 0x401E,         //16414
    VZ2_DisplayName                     = 16385,
    VZ2_SerialNumber                    = 16386,
    VZ2_FWVersion                       = 16387,
    VZ2_BuildNumber                     = 16388,
    VZ2_Description                     = 16390,
    VZ2_FWUpdateStart                   = 16392,
    VZ2_FWUpdateData                    = 16393,
    VZ2_FWUpdateEnd                     = 16394,
    VZ2_LoginLevel                      = 16395,
    VZ2_FactoryReset                    = 16408,
    VZ2_LAN0_IP                         = 0x4301,         //17153
    VZ2_LAN0_STATUS_IP                  = 0x4307,         //17159
    VZ2_LAN0_MAC                        = 0x430C,         //17164
    VZ2_LAN1_IP                         = 0x4311,         //17169
    VZ2_LAN1_MAC                        = 0x431C,         //17180
    VZ2_WPC_SYSTEM_BACKUP               = 0x4023,         //16419
    VZ2_WPC_SYSTEM_RESTORE              = 0x4024,         //16420
    VZ2_LogfileDownloadStart            = 0x444A,         //17482
    VZ2_LogfileDownloadChunk            = 0x444B,         //17483
    VZ2_LogfileDownloadStop             = 0x444C,         //17484
    VZ2_GenerateLogfile                 = 0x444D,         //17485
    VZ2_GenerateLogfileStatus           = 0x444E,         //17486

    CB_Model                            = 51968,
    CB_BoxName                          = 51971,
    CB_LAN1_IP                          = 51973,
    CB_LAN1_MAC                         = 51977,
    CB_Power                            = 51980,
    CB_WLAN_MAC                         = 51991,
    CB_FWUpdateStatus                   = 52014,
    CB_FWUpdateStart                    = 52015,
    CB_FWUpdateData                     = 52016,
    CB_FWUpdateStop                     = 52017,
    CB_FileList                         = 52030,
    CB_RemotePassword                   = 52033,
    CB_Login                            = 52034,
    CB_EndPresentation                  = 52041,
    CB_FWVersion                        = 52048,
    CB_PINStatusLocal                   = 52051,
    CB_MasterVolume                     = 52054,
    CB_MasterMute                       = 52056,
    CB_MicMute                          = 52057,
    CB_MainFreeze                       = 52058,
    CB_Serialnumber                     = 52064,
    CB_FactoryReset                     = 52065,
    CB_VisualizerState                  = 52072,
    CB_WLANStatus                       = 52076,
    CB_WLANMode                         = 51981,
    CB_Infra_IP_Address                 = 51986,
    CB_SupportYear                      = 52087,
    CB_WebUpdate                        = 52090,
    CB_LANStatus                        = 52097,
    CB_AccessToken                      = 52106,
    CB_SetPINStatus                     = 52113,
    CB_LAN2_IP                          = 52212,
    CB_LAN2_MAC                         = 52217,
    CB_LAN2Status                       = 52219,
    CB_ScreensaverSettings              = 52338,
    CB_ScreensaverState                 = 52342,
    CB_FeaturePacks                     = 52095,
    CB_RemoteAdminPIN                   = 52373,
    CB_GenerateLogfile                  = 52374,
    CB_GenerateLogfileStatus            = 52375,
    CB_FirmwareSignatureCheck           = 52386,
    CB_WebbrowserViewerSupport          = 52397,
    CB_PowerDownMode                    = 52423,
    CB_SystemReboot                     = 52469,
    CB_ScreensaverOff                   = 52480,
    CB_SystemSettingsBackup             = 52481,
    CB_SystemSettingsRestore            = 52482,
    CB_WPCAdjustmentWLANRegion          = 52496,
    CB_SetRegionSelection               = 52497,
    CB_AdminMessage                     = 52525,
    CB_RemoteAdminPinOnlyWhilePresenting = 52527,
    CB_PresentingState                  = 52528,
    CB_PushSubscribe                    = 52544,
    CB_RemoteLoginToken                 = 52567,
    CB_RemoteLogin                      = 52568,
    CB_WebUIDownloadStart               = 52569,
    CB_WebUIDownloadChunk               = 52570,
    CB_WebUIDownloadStop                = 52571,
    CB_LogfileDownloadStart             = 52557,
    CB_LogfileDownloadChunk             = 52558,
    CB_LogfileDownloadStop              = 52559,
    CB_FirmwareDownload                 = 52566,
    CB_RaucUpdateStatus                 = 52583,
    CB_RaucFWVersion                    = 52585,
    CB_HdmiAutoOff                      = 52591,
    CB_USB_Mode                         = 47650
}
