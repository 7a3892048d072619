/*
 * Links each device settings group to the device types it applies to. It matches the group's enum
 * type against fixed sets of cases and picks device types by their Type string, which is CB1, CBC
 * or CBP. Some groups also get a required feature pack. The method then recurses into child
 * groups, so one call on a root group labels the whole tree against the same deviceTypes
 * collection. Group types that no case covers are logged as a warning and get no links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    public partial class InitialData : OneTimeJob
    {
        /// <summary>
        /// Works in two stages. First the switch builds a local list of link entities for this
        /// group. Then that list is attached and the method recurses into the children. For
        /// example, if deviceTypes holds CB1 with Id 1, CBC with Id 2 and CBP with Id 3, then an
        /// Audio_USBMic group gets links to 1 and 2, and Webcast_Config gets a link to 1 plus the
        /// Webcasting feature pack. The group argument must not be null, because group.Type is read
        /// at once.
        /// </summary>
        private void AddFilterProperties(DeviceSettingsGroup group, ICollection<DeviceType> deviceTypes)
        {
            // Each entry pairs the group reference with one device type Id. Nothing is written to
            // the group until the switch has finished and the count check below has run.
            List<DeviceSettingsGroupDeviceType> supportedDeviceTypes = new();

            // Each case block decides which Type strings qualify. A single enum value falls into
            // exactly one block. Where a child type belongs to a different block than its parent,
            // the child is still mapped on its own when the recursion reaches it.
            switch (group.Type)
            {
                // CB1, CBC
                case DeviceSettingsGroupType.Collaboration_QuickAnnotation:
                // Groups in this block apply to CB1 and CBC but not CBP.
                case DeviceSettingsGroupType.Collaboration_Config:
                case DeviceSettingsGroupType.Collaboration:
                case DeviceSettingsGroupType.Input_IPStream4:
                case DeviceSettingsGroupType.Input_IPStream3:
                case DeviceSettingsGroupType.Input_IPStream2:
                case DeviceSettingsGroupType.Input_IPStream1:
                case DeviceSettingsGroupType.Input_USBDevice2:
                case DeviceSettingsGroupType.Input_USBDevice1:
                case DeviceSettingsGroupType.Input:
                case DeviceSettingsGroupType.Audio_USBMic:
                case DeviceSettingsGroupType.Audio_EchoCancellation:
                case DeviceSettingsGroupType.Audio_LineIn:
                case DeviceSettingsGroupType.Audio_USBMicVolume:
                case DeviceSettingsGroupType.Audio_LineInVolume:
                case DeviceSettingsGroupType.Audio_LineOutVolume:
                case DeviceSettingsGroupType.WebRTC_Service10:
                case DeviceSettingsGroupType.WebRTC_Service9:
                case DeviceSettingsGroupType.WebRTC_Service8:
                case DeviceSettingsGroupType.WebRTC_Service7:
                case DeviceSettingsGroupType.WebRTC_Service6:
                case DeviceSettingsGroupType.WebRTC_Service5:
                case DeviceSettingsGroupType.WebRTC_Service4:
                case DeviceSettingsGroupType.WebRTC_Service3:
                case DeviceSettingsGroupType.WebRTC_Service2:
                case DeviceSettingsGroupType.WebRTC_Service1:
                case DeviceSettingsGroupType.WebRTC_Config:
                case DeviceSettingsGroupType.WebRTC:
                case DeviceSettingsGroupType.NetDrive10:
                case DeviceSettingsGroupType.NetDrive9:
                case DeviceSettingsGroupType.NetDrive8:
                case DeviceSettingsGroupType.NetDrive7:
                case DeviceSettingsGroupType.NetDrive6:
                case DeviceSettingsGroupType.NetDrive5:
                case DeviceSettingsGroupType.NetDrive4:
                case DeviceSettingsGroupType.NetDrive3:
                case DeviceSettingsGroupType.NetDrive2:
                case DeviceSettingsGroupType.NetDrive1:
                case DeviceSettingsGroupType.NetworkDrive:
                case DeviceSettingsGroupType.Cloud:
                case DeviceSettingsGroupType.FTP:
                case DeviceSettingsGroupType.Security_USB:
                case DeviceSettingsGroupType.Network_LAN2:
                case DeviceSettingsGroupType.Network_LAN1:
                case DeviceSettingsGroupType.Login_LDAP:
                case DeviceSettingsGroupType.LogLevel_Groupwork:
                case DeviceSettingsGroupType.LogLevel_vMeeting:
                case DeviceSettingsGroupType.General_Browser:
                case DeviceSettingsGroupType.vMeeting:
                case DeviceSettingsGroupType.Microsoft365:
                    {
                        // Equals here is an ordinal, case-sensitive string comparison, so "cb1"
                        // would not match. Every device type whose Type matches gets its own link,
                        // duplicates included. A device type whose Type is null makes the lambda
                        // throw a NullReferenceException.
                        foreach (DeviceType type in deviceTypes.Where(x => x.Type.Equals("CB1") || x.Type.Equals("CBC")))
                        {
                            supportedDeviceTypes.Add(new DeviceSettingsGroupDeviceType
                            {
                                Group = group,
                                TypeId = type.Id
                            });
                        }

                        // This overwrites any RequiredFeaturePacks value the group already has.
                        // The other group types in this block leave the property as it was.
                        if (group.Type == DeviceSettingsGroupType.LogLevel_vMeeting || group.Type == DeviceSettingsGroupType.vMeeting)
                        {
                            group.RequiredFeaturePacks = CBFeaturePack.vMeeting;
                        }
                        else if (group.Type == DeviceSettingsGroupType.Microsoft365)
                        {
                            group.RequiredFeaturePacks = CBFeaturePack.Microsoft365;
                        }
                        // A break is needed because C# does not allow control to fall through from
                        // one case block into the next.
                        break;
                    }
                // CB1, CBC, CBP
                case DeviceSettingsGroupType.PeripheralControl_Command10:
                // Groups in this block apply to all three Type strings, CB1, CBC and CBP. The All
                // group is among them.
                case DeviceSettingsGroupType.PeripheralControl_Command9:
                case DeviceSettingsGroupType.PeripheralControl_Command8:
                case DeviceSettingsGroupType.PeripheralControl_Command7:
                case DeviceSettingsGroupType.PeripheralControl_Command6:
                case DeviceSettingsGroupType.PeripheralControl_Command5:
                case DeviceSettingsGroupType.PeripheralControl_Command4:
                case DeviceSettingsGroupType.PeripheralControl_Command3:
                case DeviceSettingsGroupType.PeripheralControl_Command2:
                case DeviceSettingsGroupType.PeripheralControl_Command1:
                case DeviceSettingsGroupType.PeripheralControl:
                case DeviceSettingsGroupType.Output_Windows:
                case DeviceSettingsGroupType.Audio_ControlCenter:
                case DeviceSettingsGroupType.Audio_USBSpeaker:
                case DeviceSettingsGroupType.Audio_USBSpeakerVolume:
                case DeviceSettingsGroupType.Audio_MasterVolume:
                case DeviceSettingsGroupType.Mirror_vCast:
                case DeviceSettingsGroupType.Mirror_Chromecast:
                case DeviceSettingsGroupType.Mirror_Airplay:
                case DeviceSettingsGroupType.Mirror_AirplayChromecastvCast:
                case DeviceSettingsGroupType.Mirror_Miracast:
                case DeviceSettingsGroupType.Mirror_PresentationMode:
                case DeviceSettingsGroupType.Mirror_NetworkDeviceDiscovery:
                case DeviceSettingsGroupType.Proxy_Authentication:
                case DeviceSettingsGroupType.Security_SSH:
                case DeviceSettingsGroupType.Security_SecureConnection:
                case DeviceSettingsGroupType.IPRouting_Entry10:
                case DeviceSettingsGroupType.IPRouting_Entry9:
                case DeviceSettingsGroupType.IPRouting_Entry8:
                case DeviceSettingsGroupType.IPRouting_Entry7:
                case DeviceSettingsGroupType.IPRouting_Entry6:
                case DeviceSettingsGroupType.IPRouting_Entry5:
                case DeviceSettingsGroupType.IPRouting_Entry4:
                case DeviceSettingsGroupType.IPRouting_Entry3:
                case DeviceSettingsGroupType.IPRouting_Entry2:
                case DeviceSettingsGroupType.IPRouting_Entry1:
                case DeviceSettingsGroupType.Network_IPRouting:
                case DeviceSettingsGroupType.Network_WLAN:
                case DeviceSettingsGroupType.Network:
                case DeviceSettingsGroupType.Login_Viewer:
                case DeviceSettingsGroupType.Login_RMS:
                case DeviceSettingsGroupType.Login_Moderator:
                case DeviceSettingsGroupType.Login_Admin:
                case DeviceSettingsGroupType.General_AdvancedLogging:
                case DeviceSettingsGroupType.General_SplashScreen:
                case DeviceSettingsGroupType.General_Wallpaper:
                case DeviceSettingsGroupType.General_PowerDownMode:
                case DeviceSettingsGroupType.General_ControlCenter:
                case DeviceSettingsGroupType.General_TimeServer:
                case DeviceSettingsGroupType.General_Keyboard:
                case DeviceSettingsGroupType.General_Language:
                case DeviceSettingsGroupType.General_Apps:
                case DeviceSettingsGroupType.General_StatusBar:
                case DeviceSettingsGroupType.General:
                case DeviceSettingsGroupType.Login:
                case DeviceSettingsGroupType.LogLevel_MiracastMICE:
                case DeviceSettingsGroupType.LogLevel_Miracast:
                case DeviceSettingsGroupType.LogLevel_WPASupplicant:
                case DeviceSettingsGroupType.LogLevel_P2PD:
                case DeviceSettingsGroupType.LogLevel_Airplay:
                case DeviceSettingsGroupType.Security:
                case DeviceSettingsGroupType.Audio:
                case DeviceSettingsGroupType.Output:
                case DeviceSettingsGroupType.Output_Screensaver:
                case DeviceSettingsGroupType.Proxy:
                case DeviceSettingsGroupType.Proxy_Config:
                case DeviceSettingsGroupType.Mirror:
                case DeviceSettingsGroupType.All:
                    {
                        // Uses the same selection as the first block, with CBP added. If no device
                        // type matches, no link is created.
                        foreach (DeviceType type in deviceTypes.Where(x => x.Type.Equals("CB1") || x.Type.Equals("CBC") || x.Type.Equals("CBP")))
                        {
                            supportedDeviceTypes.Add(new DeviceSettingsGroupDeviceType
                            {
                                Group = group,
                                TypeId = type.Id
                            });
                        }

                        break;
                    }
                // CBC, CBP:
                case DeviceSettingsGroupType.Output_HDMIResolution:
                // These two HDMI groups apply to CBC and CBP only. They do not apply to CB1, which
                // has its own numbered HDMI groups in the next block.
                case DeviceSettingsGroupType.Audio_HDMIOutVolume:
                    {
                        foreach (DeviceType type in deviceTypes.Where(x => x.Type.Equals("CBC") || x.Type.Equals("CBP")))
                        {
                            supportedDeviceTypes.Add(new DeviceSettingsGroupDeviceType
                            {
                                Group = group,
                                TypeId = type.Id
                            });
                        }
                        break;
                    }
                // CB1:
                case DeviceSettingsGroupType.vMatrix:
                case DeviceSettingsGroupType.Input_HDMI1:
                case DeviceSettingsGroupType.Input_HDMI2:
                case DeviceSettingsGroupType.vMatrix_Streaming:
                case DeviceSettingsGroupType.vMatrix_Config:
                case DeviceSettingsGroupType.Output_HDMI2ModeResolution:
                case DeviceSettingsGroupType.Output_HDMI1Resolution:
                case DeviceSettingsGroupType.Output_SwapHDMIOutputs:
                case DeviceSettingsGroupType.Audio_HDMIOut2Volume:
                case DeviceSettingsGroupType.Audio_HDMIOut1Volume:
                case DeviceSettingsGroupType.Streaming_Config:
                case DeviceSettingsGroupType.Streaming:
                case DeviceSettingsGroupType.Security_FrontPanel:
                case DeviceSettingsGroupType.LogLevel_vMatrix:
                case DeviceSettingsGroupType.LogLevel_LibNice:
                case DeviceSettingsGroupType.Recording:
                case DeviceSettingsGroupType.Recording_Config:
                case DeviceSettingsGroupType.PictureInPicture:
                case DeviceSettingsGroupType.Webcast_Config:
                case DeviceSettingsGroupType.LogLevel_Opencast:
                case DeviceSettingsGroupType.Recording_LectureCapture:
                case DeviceSettingsGroupType.LogLevel_Webcast:
                case DeviceSettingsGroupType.HDCP:
                case DeviceSettingsGroupType.LogLevel_LibPurple:
                    {
                        // Unlike the blocks above, this takes only the first CB1 entry, so at most
                        // one link is created. It needs deviceTypes to contain a CB1 entry.
                        // Otherwise FirstOrDefault returns null and reading deviceType.Id throws a
                        // NullReferenceException.
                        DeviceType deviceType = deviceTypes.Where(x => x.Type.Equals("CB1")).FirstOrDefault();

                        supportedDeviceTypes.Add(new DeviceSettingsGroupDeviceType
                        {
                            Group = group,
                            TypeId = deviceType.Id
                        });

                        // Only the listed types get a feature pack. Lecture capture and Opencast
                        // logging map to Capture, the webcast types map to Webcasting, and the
                        // vMatrix types map to vMatrix. Other CB1-only groups, such as Recording
                        // or HDCP, keep their current RequiredFeaturePacks value.
                        if (group.Type == DeviceSettingsGroupType.LogLevel_Opencast || group.Type == DeviceSettingsGroupType.Recording_LectureCapture)
                        {
                            group.RequiredFeaturePacks = CBFeaturePack.Capture;
                        }
                        else if (group.Type == DeviceSettingsGroupType.LogLevel_Webcast || group.Type == DeviceSettingsGroupType.Webcast_Config)
                        {
                            group.RequiredFeaturePacks = CBFeaturePack.Webcasting;
                        }
                        else if (group.Type == DeviceSettingsGroupType.LogLevel_vMatrix || group.Type == DeviceSettingsGroupType.vMatrix || group.Type == DeviceSettingsGroupType.vMatrix_Config || group.Type == DeviceSettingsGroupType.vMatrix_Streaming)
                        {
                            group.RequiredFeaturePacks = CBFeaturePack.vMatrix;
                        }
                        break;
                    }
                // CBP:
                case DeviceSettingsGroupType.Network_LAN:
                    {
                        // This follows the same single-entry rule as the CB1 block. If there is no
                        // CBP entry, FirstOrDefault returns null and the next statement throws.
                        DeviceType deviceType = deviceTypes.Where(x => x.Type.Equals("CBP")).FirstOrDefault();

                        supportedDeviceTypes.Add(new DeviceSettingsGroupDeviceType
                        {
                            Group = group,
                            TypeId = deviceType.Id
                        });
                        break;
                    }
                default:
                    // Enum.GetName gives the member name for a defined value and null for an
                    // undefined numeric value, in which case the message ends without a name. The
                    // list stays empty here, so the group's existing SupportedDeviceTypes is kept.
                    // The children are still processed.
                    _logger.LogWarning("Unmapped device settings group type: " + Enum.GetName(group.Type.GetType(), group.Type));
                    break;
            }

            // The list is assigned only when it is non-empty. Groups with no matching device type,
            // or with an unmapped type, keep whatever SupportedDeviceTypes they already had
            // instead of getting an empty list. When the list is assigned, it replaces the
            // previous collection as a whole rather than adding to it.
            if (supportedDeviceTypes.Count > 0)
            {
                group.SupportedDeviceTypes = supportedDeviceTypes;
            }

            // The null check lets leaf groups go without a ChildGroups collection. The recursion
            // goes as deep as the group tree does.
            if (group.ChildGroups != null && group.ChildGroups.Count > 0)
            {
                foreach (DeviceSettingsGroup childGroup in group.ChildGroups)
                {
                    // Each child is mapped from its own Type and does not inherit the parent's
                    // device types or feature pack. For example, a General parent is linked to
                    // CB1, CBC and CBP, while an Input child under it is linked to CB1 and CBC
                    // only.
                    AddFilterProperties(childGroup, deviceTypes);
                }
            }
        }
    }
}
