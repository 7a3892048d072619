/*
 * Builds the complete tree of device settings groups in memory and then stores it through the
 * supplied unit of work. A single local counter, passed to every DeviceSettingsGroup constructor
 * with post-increment, numbers the nodes in declaration order, each parent before its children,
 * from 0 for the All root to 144 for the last peripheral command, so 145 groups in all. Each node
 * gets a Type, an array of children or null, and, in the Network branch only, a RequiredFWVersion.
 * After the tree is built, all device types are read, the tree and that list go to
 * AddFilterProperties, and only then is the root handed to InsertOrUpdate.
 */
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Extensions;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public partial class InitialData : OneTimeJob
    {
        /// <summary>
        /// Both repositories come from the caller's unit of work, so the device type read and the
        /// group write go through the same IUnitOfWork instance. The method returns nothing, and
        /// its whole effect on storage is the single InsertOrUpdate call at the end. The tree is
        /// rebuilt from scratch on every call and the counter is a local that restarts at zero, so
        /// each run numbers the groups exactly the same way.
        /// </summary>
        private void SeedDeviceSettingsGroups(IUnitOfWork unitOfWork)
        {
            // Counter shared by every constructor call below. Because each call uses startId++,
            // the constructor receives the current value and the counter moves on by one
            // afterwards. The root receives 0 and leaves startId at 1; General then receives 1 and
            // leaves it at 2. After the last node the counter stands at 145, which equals the
            // number of groups built. Nothing reads it afterwards, so its only job is to hand out
            // consecutive numbers.
            var startId = 0;
            // C# evaluates the constructor argument before running the object initializer, and the
            // initializer assigns Type and then ChildGroups in the order written, so a parent
            // always takes its number before its child array is built. The result is a pre-order
            // numbering: All is 0, General is 1, General_Language is 2. Reordering siblings, or
            // inserting a node anywhere before the end, shifts the number of every node that
            // follows it. For example, a new group placed just ahead of Login would move Login
            // from 25 to 26 and everything after it by one as well.
            var group = new DeviceSettingsGroup(startId++)
            {
                Type = DeviceSettingsGroupType.All,
                ChildGroups = new[]
                {
                    new DeviceSettingsGroup(startId++)
                    {
                        // General is the first of the root's 22 direct children and takes 1. Its
                        // eleven children run from General_Language at 2 to
                        // General_AdvancedLogging at 12. Because AdvancedLogging's own children
                        // are numbered before the next top-level sibling is constructed, Login
                        // only gets its number once all the log levels are done.
                        Type = DeviceSettingsGroupType.General,
                        ChildGroups = new[]
                        {
                            new DeviceSettingsGroup(startId++)
                            {
                                // Leaves set ChildGroups to null rather than to an empty array, so
                                // any code walking this tree through ChildGroups has to treat null
                                // as having no children. The siblings Keyboard through
                                // SplashScreen follow as 3 to 11, in exactly the order they are
                                // written here.
                                Type = DeviceSettingsGroupType.General_Language,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.General_Keyboard,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.General_TimeServer,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.General_Apps,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.General_StatusBar,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.General_ControlCenter,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.General_PowerDownMode,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.General_Browser,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.General_Wallpaper,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.General_SplashScreen,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.General_AdvancedLogging,
                                ChildGroups = new[]
                                {
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        // General_AdvancedLogging (12) is the only child of
                                        // General that has children of its own, and with IPRouting
                                        // it is one of just two branches that reach a third level.
                                        // Its twelve log-level leaves take 13 for
                                        // LogLevel_Opencast through 24 for LogLevel_Groupwork.
                                        // LogLevel_vMeeting and LogLevel_vMatrix are different
                                        // enum members from the top-level vMeeting and vMatrix
                                        // groups further down, which take 130 and 131, so these
                                        // are separate nodes with separate parents.
                                        Type = DeviceSettingsGroupType.LogLevel_Opencast,
                                        ChildGroups = null
                                    },
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        Type = DeviceSettingsGroupType.LogLevel_Webcast,
                                        ChildGroups = null
                                    },
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        Type = DeviceSettingsGroupType.LogLevel_Airplay,
                                        ChildGroups = null
                                    },
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        Type = DeviceSettingsGroupType.LogLevel_LibPurple,
                                        ChildGroups = null
                                    },
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        Type = DeviceSettingsGroupType.LogLevel_LibNice,
                                        ChildGroups = null
                                    },
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        Type = DeviceSettingsGroupType.LogLevel_P2PD,
                                        ChildGroups = null
                                    },
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        Type = DeviceSettingsGroupType.LogLevel_WPASupplicant,
                                        ChildGroups = null
                                    },
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        Type = DeviceSettingsGroupType.LogLevel_Miracast,
                                        ChildGroups = null
                                    },
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        Type = DeviceSettingsGroupType.LogLevel_MiracastMICE,
                                        ChildGroups = null
                                    },
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        Type = DeviceSettingsGroupType.LogLevel_vMeeting,
                                        ChildGroups = null
                                    },
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        Type = DeviceSettingsGroupType.LogLevel_vMatrix,
                                        ChildGroups = null
                                    },
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        Type = DeviceSettingsGroupType.LogLevel_Groupwork,
                                        ChildGroups = null
                                    }
                                }
                            },
                        }
                    },
                    new DeviceSettingsGroup(startId++)
                    {
                        Type = DeviceSettingsGroupType.Login,
                        ChildGroups = new[]
                        {
                            new DeviceSettingsGroup(startId++)
                            {
                                // Login takes 25, directly after the last log level at 24, and its
                                // five leaves are numbered 26 for Login_Admin through 30 for
                                // Login_LDAP. The trailing comma after the last element of this
                                // array is legal C# and does not change the array's length.
                                Type = DeviceSettingsGroupType.Login_Admin,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Login_Moderator,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Login_RMS,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Login_Viewer,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Login_LDAP,
                                ChildGroups = null
                            },
                        }
                    },
                    new DeviceSettingsGroup(startId++)
                    {
                        Type = DeviceSettingsGroupType.Network,
                        ChildGroups = new[]
                        {
                            new DeviceSettingsGroup(startId++)
                            {
                                // Network (31) is the only branch whose groups set
                                // RequiredFWVersion; the Network node itself does not assign it,
                                // while every one of its children does. LAN, WLAN and IPRouting
                                // use FW101_R0_1_6, whereas LAN1 and LAN2 use FW109_R0_1_2, so the
                                // two numbered LAN groups carry a different requirement from the
                                // plain LAN group. The children take 32 for LAN, 33 for LAN1, 34
                                // for LAN2, 35 for WLAN and 36 for IPRouting.
                                Type = DeviceSettingsGroupType.Network_LAN,
                                RequiredFWVersion = FirmwareVersions.FW101_R0_1_6,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Network_LAN1,
                                RequiredFWVersion = FirmwareVersions.FW109_R0_1_2,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Network_LAN2,
                                RequiredFWVersion = FirmwareVersions.FW109_R0_1_2,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Network_WLAN,
                                RequiredFWVersion = FirmwareVersions.FW101_R0_1_6,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Network_IPRouting,
                                RequiredFWVersion = FirmwareVersions.FW101_R0_1_6,
                                ChildGroups = new[]
                                {
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        // IPRouting (36) repeats its own FW101_R0_1_6 requirement
                                        // on each of its ten entries, so every routing entry
                                        // carries the value itself rather than relying on its
                                        // parent. The entries take 37 through 46, so entry n gets
                                        // 36 + n; entry 5, for instance, gets 41. Security then
                                        // takes 47. A new entry appended after IPRouting_Entry10
                                        // would take 47 and push every later group, from Security
                                        // onward, up by one.
                                        Type = DeviceSettingsGroupType.IPRouting_Entry1,
                                        RequiredFWVersion = FirmwareVersions.FW101_R0_1_6,
                                        ChildGroups = null
                                    },
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        Type = DeviceSettingsGroupType.IPRouting_Entry2,
                                        RequiredFWVersion = FirmwareVersions.FW101_R0_1_6,
                                        ChildGroups = null
                                    },
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        Type = DeviceSettingsGroupType.IPRouting_Entry3,
                                        RequiredFWVersion = FirmwareVersions.FW101_R0_1_6,
                                        ChildGroups = null
                                    },
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        Type = DeviceSettingsGroupType.IPRouting_Entry4,
                                        RequiredFWVersion = FirmwareVersions.FW101_R0_1_6,
                                        ChildGroups = null
                                    },
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        Type = DeviceSettingsGroupType.IPRouting_Entry5,
                                        RequiredFWVersion = FirmwareVersions.FW101_R0_1_6,
                                        ChildGroups = null
                                    },
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        Type = DeviceSettingsGroupType.IPRouting_Entry6,
                                        RequiredFWVersion = FirmwareVersions.FW101_R0_1_6,
                                        ChildGroups = null
                                    },
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        Type = DeviceSettingsGroupType.IPRouting_Entry7,
                                        RequiredFWVersion = FirmwareVersions.FW101_R0_1_6,
                                        ChildGroups = null
                                    },
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        Type = DeviceSettingsGroupType.IPRouting_Entry8,
                                        RequiredFWVersion = FirmwareVersions.FW101_R0_1_6,
                                        ChildGroups = null
                                    },
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        Type = DeviceSettingsGroupType.IPRouting_Entry9,
                                        RequiredFWVersion = FirmwareVersions.FW101_R0_1_6,
                                        ChildGroups = null
                                    },
                                    new DeviceSettingsGroup(startId++)
                                    {
                                        Type = DeviceSettingsGroupType.IPRouting_Entry10,
                                        RequiredFWVersion = FirmwareVersions.FW101_R0_1_6,
                                        ChildGroups = null
                                    }
                                }
                            }
                        }
                    },
                    new DeviceSettingsGroup(startId++)
                    {
                        Type = DeviceSettingsGroupType.Security,
                        ChildGroups = new[]
                        {
                            new DeviceSettingsGroup(startId++)
                            {
                                // Security takes 47, and FrontPanel, USB, SecureConnection and SSH
                                // follow as 48 to 51. None of the groups from here on assign
                                // RequiredFWVersion, so they keep whatever value the constructor
                                // or the property's default leaves in place.
                                Type = DeviceSettingsGroupType.Security_FrontPanel,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Security_USB,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Security_SecureConnection,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Security_SSH,
                                ChildGroups = null
                            },
                        }
                    },
                    new DeviceSettingsGroup(startId++)
                    {
                        Type = DeviceSettingsGroupType.Proxy,
                        ChildGroups = new[]
                        {
                            new DeviceSettingsGroup(startId++)
                            {
                                // Proxy is 52, with Proxy_Config at 53 and Proxy_Authentication at
                                // 54. FTP at 55 and Cloud at 56, which come next, are top-level
                                // leaves attached straight to the root with no children of their
                                // own.
                                Type = DeviceSettingsGroupType.Proxy_Config,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Proxy_Authentication,
                                ChildGroups = null
                            },
                        }
                    },
                    new DeviceSettingsGroup(startId++)
                    {
                        Type = DeviceSettingsGroupType.FTP,
                        ChildGroups = null
                    },
                    new DeviceSettingsGroup(startId++)
                    {
                        Type = DeviceSettingsGroupType.Cloud,
                        ChildGroups = null
                    },
                    new DeviceSettingsGroup(startId++)
                    {
                        Type = DeviceSettingsGroupType.NetworkDrive,
                        ChildGroups = new[]
                        {
                            new DeviceSettingsGroup(startId++)
                            {
                                // NetworkDrive takes 57 and its ten drives take 58 for NetDrive1
                                // through 67 for NetDrive10, so each drive's number is its index
                                // plus 57. Unlike most children in this tree, these members do not
                                // carry their parent's name as a prefix, but they are children of
                                // NetworkDrive because they sit in its ChildGroups array;
                                // placement, not naming, sets the parent.
                                Type = DeviceSettingsGroupType.NetDrive1,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.NetDrive2,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.NetDrive3,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.NetDrive4,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.NetDrive5,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.NetDrive6,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.NetDrive7,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.NetDrive8,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.NetDrive9,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.NetDrive10,
                                ChildGroups = null
                            }
                        }
                    },
                    new DeviceSettingsGroup(startId++)
                    {
                        Type = DeviceSettingsGroupType.WebRTC,
                        ChildGroups = new[]
                        {
                            new DeviceSettingsGroup(startId++)
                            {
                                // WebRTC is 68 and WebRTC_Config is 69, and the ten service slots
                                // follow as 70 to 79, so service n gets 69 + n; service 4, for
                                // instance, gets 73. PictureInPicture, the top-level leaf after
                                // this branch, takes 80.
                                Type = DeviceSettingsGroupType.WebRTC_Config,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.WebRTC_Service1,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.WebRTC_Service2,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.WebRTC_Service3,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.WebRTC_Service4,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.WebRTC_Service5,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.WebRTC_Service6,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.WebRTC_Service7,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.WebRTC_Service8,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.WebRTC_Service9,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.WebRTC_Service10,
                                ChildGroups = null
                            }
                        }
                    },
                    new DeviceSettingsGroup(startId++)
                    {
                        Type = DeviceSettingsGroupType.PictureInPicture,
                        ChildGroups = null
                    },
                    new DeviceSettingsGroup(startId++)
                    {
                        Type = DeviceSettingsGroupType.Recording,
                        ChildGroups = new[]
                        {
                            new DeviceSettingsGroup(startId++)
                            {
                                // Recording takes 81, with Recording_Config at 82 and
                                // Recording_LectureCapture at 83, the same config-then-feature
                                // order used by several other branches.
                                Type = DeviceSettingsGroupType.Recording_Config,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Recording_LectureCapture,
                                ChildGroups = null
                            }
                        }
                    },
                    new DeviceSettingsGroup(startId++)
                    {
                        Type = DeviceSettingsGroupType.Streaming,
                        ChildGroups = new[]
                        {
                            new DeviceSettingsGroup(startId++)
                            {
                                // Streaming is 84; Streaming_Config takes 85 and Webcast_Config
                                // takes 86. Webcast_Config sits under Streaming even though its
                                // name lacks the Streaming prefix, again because its parent is set
                                // by its position in this array.
                                Type = DeviceSettingsGroupType.Streaming_Config,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Webcast_Config,
                                ChildGroups = null
                            },
                        }
                    },
                    new DeviceSettingsGroup(startId++)
                    {
                        Type = DeviceSettingsGroupType.Mirror,
                        ChildGroups = new[]
                        {
                            new DeviceSettingsGroup(startId++)
                            {
                                // Mirror is 87 and its seven children take 88 to 94.
                                // Mirror_AirplayChromecastvCast at 91 is a sibling of
                                // Mirror_Airplay, Mirror_Chromecast and Mirror_vCast, not their
                                // parent, since its ChildGroups is null and those three sit in the
                                // same array beside it.
                                Type = DeviceSettingsGroupType.Mirror_NetworkDeviceDiscovery,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Mirror_PresentationMode,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Mirror_Miracast,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Mirror_AirplayChromecastvCast,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Mirror_Airplay,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Mirror_Chromecast,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Mirror_vCast,
                                ChildGroups = null
                            }
                        }
                    },
                    new DeviceSettingsGroup(startId++)
                    {
                        Type = DeviceSettingsGroupType.Audio,
                        ChildGroups = new[]
                        {
                            new DeviceSettingsGroup(startId++)
                            {
                                // Audio (95) has the largest child array below the root, thirteen
                                // leaves numbered 96 for Audio_MasterVolume through 108 for
                                // Audio_ControlCenter. Audio_ControlCenter is a different member
                                // from General_ControlCenter at 7, so the two live under different
                                // parents. HDCP, the top-level leaf that follows this branch,
                                // takes 109.
                                Type = DeviceSettingsGroupType.Audio_MasterVolume,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Audio_LineOutVolume,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Audio_LineInVolume,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Audio_HDMIOutVolume,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Audio_HDMIOut1Volume,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Audio_HDMIOut2Volume,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Audio_USBMicVolume,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Audio_USBSpeakerVolume,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Audio_LineIn,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Audio_EchoCancellation,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Audio_USBMic,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Audio_USBSpeaker,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Audio_ControlCenter,
                                ChildGroups = null
                            }
                        }
                    },
                    new DeviceSettingsGroup(startId++)
                    {
                        Type = DeviceSettingsGroupType.HDCP,
                        ChildGroups = null
                    },
                    new DeviceSettingsGroup(startId++)
                    {
                        Type = DeviceSettingsGroupType.Input,
                        ChildGroups = new[]
                        {
                            new DeviceSettingsGroup(startId++)
                            {
                                // Input takes 110; HDMI1 and HDMI2 are 111 and 112, the two USB
                                // devices 113 and 114, and IPStream1 to IPStream4 run from 115 to
                                // 118.
                                Type = DeviceSettingsGroupType.Input_HDMI1,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Input_HDMI2,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Input_USBDevice1,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Input_USBDevice2,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Input_IPStream1,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Input_IPStream2,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Input_IPStream3,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Input_IPStream4,
                                ChildGroups = null
                            }
                        }
                    },
                    new DeviceSettingsGroup(startId++)
                    {
                        Type = DeviceSettingsGroupType.Output,
                        ChildGroups = new[]
                        {
                            new DeviceSettingsGroup(startId++)
                            {
                                // Output is 119 and its six leaves take 120 for SwapHDMIOutputs
                                // through 125 for Windows, in the order written.
                                Type = DeviceSettingsGroupType.Output_SwapHDMIOutputs,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Output_HDMIResolution,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Output_HDMI1Resolution,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Output_HDMI2ModeResolution,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Output_Screensaver,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Output_Windows,
                                ChildGroups = null
                            },
                        }
                    },
                    new DeviceSettingsGroup(startId++)
                    {
                        Type = DeviceSettingsGroupType.Collaboration,
                        ChildGroups = new[]
                        {
                            new DeviceSettingsGroup(startId++)
                            {
                                // Collaboration takes 126, with its Config child at 127 and
                                // QuickAnnotation at 128. The two groups after it, Microsoft365
                                // and vMeeting, attach directly to the root as leaves and take 129
                                // and 130.
                                Type = DeviceSettingsGroupType.Collaboration_Config,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.Collaboration_QuickAnnotation,
                                ChildGroups = null
                            },
                        }
                    },
                    new DeviceSettingsGroup(startId++)
                    {
                        Type = DeviceSettingsGroupType.Microsoft365,
                        ChildGroups = null
                    },
                    new DeviceSettingsGroup(startId++)
                    {
                        Type = DeviceSettingsGroupType.vMeeting,
                        ChildGroups = null
                    },
                    new DeviceSettingsGroup(startId++)
                    {
                        Type = DeviceSettingsGroupType.vMatrix,
                        ChildGroups = new[]
                        {
                            new DeviceSettingsGroup(startId++)
                            {
                                // vMatrix is 131, with its Config child at 132 and its Streaming
                                // child at 133. vMatrix_Streaming is a different member from the
                                // Streaming branch at 84, so the two are unrelated nodes in the
                                // tree.
                                Type = DeviceSettingsGroupType.vMatrix_Config,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.vMatrix_Streaming,
                                ChildGroups = null
                            }
                        }
                    },
                    new DeviceSettingsGroup(startId++)
                    {
                        Type = DeviceSettingsGroupType.PeripheralControl,
                        ChildGroups = new[]
                        {
                            new DeviceSettingsGroup(startId++)
                            {
                                // PeripheralControl (134) is the root's last child, and its ten
                                // commands take 135 to 144, so command n gets 134 + n.
                                // PeripheralControl_Command10 is the final constructor call,
                                // leaving startId at 145. A group declared after it, whether in
                                // this array or as a new root child, is the only kind of addition
                                // that leaves every existing number unchanged.
                                Type = DeviceSettingsGroupType.PeripheralControl_Command1,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.PeripheralControl_Command2,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.PeripheralControl_Command3,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.PeripheralControl_Command4,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.PeripheralControl_Command5,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.PeripheralControl_Command6,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.PeripheralControl_Command7,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.PeripheralControl_Command8,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.PeripheralControl_Command9,
                                ChildGroups = null
                            },
                            new DeviceSettingsGroup(startId++)
                            {
                                Type = DeviceSettingsGroupType.PeripheralControl_Command10,
                                ChildGroups = null
                            }
                        }
                    }
                }
            };

            // The repositories are fetched only after the tree is complete; building it reads
            // nothing from the unit of work, so the whole structure exists in memory before any
            // repository call.
            var deviceSettingsGroupRepo = unitOfWork.GetRepository<DeviceSettingsGroup>();
            // The device type repository comes from the same unit of work as the group repository,
            // so the read below and the write at the end share that one unit.
            var deviceTypeRepo = unitOfWork.GetRepository<DeviceType>();
            // Reads all device types, passing true through as given. The resulting list is used
            // only as the second argument to AddFilterProperties and is not kept after this method
            // returns.
            var deviceTypeList = deviceTypeRepo.GetAll(true);

            // Receives the root together with the device type list and runs before the insert, so
            // anything it sets on the groups is already in place when the tree reaches the
            // repository. Moving it after InsertOrUpdate would hand the repository the tree before
            // this call has run.
            AddFilterProperties(group, deviceTypeList);
            // Only the root is passed; the other 144 groups reach the repository only through the
            // ChildGroups references built above. Whether a group is inserted or updated is
            // decided inside the repository, and this method does not check or handle the outcome.
            deviceSettingsGroupRepo.InsertOrUpdate(group);
        }
    }
}
