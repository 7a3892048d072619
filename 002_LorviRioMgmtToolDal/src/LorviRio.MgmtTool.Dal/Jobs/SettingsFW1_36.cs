/*
 * Adds a batch of settings groups and settings to the device-settings tree. DoWork loads every
 * existing group with its child groups and creates six new groups whose ids continue from the
 * highest loaded id. It hangs each new group under an existing parent found by group type and
 * attaches it as Added to read a temporary id. It then links the new groups to device types chosen
 * by type code. Finally it stages new settings that point either at existing group ids or at those
 * temporary ids. Nothing here saves the unit of work; the method only attaches and adds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Helpers;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    /// <summary>
    /// Supplies JobId, DateOfCoding and a DoWork override to the OneTimeJob base.
    /// </summary>
    public class SettingsFW1_36 : OneTimeJob
    {
        /// <summary>
        /// Only forwards the logger to the base constructor.
        /// </summary>
        public SettingsFW1_36(Microsoft.Extensions.Logging.ILogger<OneTimeJob> logger) : base(logger)
        {
        }

        /// <summary>
        /// Parsed from the same constant string on every read, so repeated reads return equal Guid
        /// values.
        /// </summary>
        public override Guid JobId => Guid.Parse("6E4E7403-7627-48E4-8BAE-87F199E2C58D");

        /// <summary>
        /// A new DateTime with Kind Unspecified is built on each read, and all reads compare equal.
        /// </summary>
        public override DateTime DateOfCoding => new DateTime(2020, 1, 27, 9, 55, 0);

        /// <summary>
        /// The order of steps matters. Each new group must be attached before its temporary id is
        /// read, and those ids must exist before the settings array is built. A missing parent or
        /// lookup group type makes First throw InvalidOperationException before AddRange is
        /// reached.
        /// </summary>
        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            // Set as RequiredFWVersion on five of the six new groups; the group created under the
            // All group gets none.
            string fwVersion = "1.36d";
            IGenericRepository<DeviceSettingsGroup>? repoDeviceSettingsGroup = unitOfWork.GetRepository<DeviceSettingsGroup>();
            IGenericRepository<DeviceSetting>? repoDeviceSetting = unitOfWork.GetRepository<DeviceSetting>();

            // Loads every group with ChildGroups included, so each parent found below has a loaded
            // collection to add to. Every later lookup by Type is an in-memory LINQ query over
            // this collection.
            ICollection<DeviceSettingsGroup>? _allGroups = repoDeviceSettingsGroup.GetAll(false, src => src.Include(s => s.ChildGroups), false);

            // Seeds the ids of the new groups. Each of the six ++newGroupId calls pre-increments,
            // so with a highest existing Id of 40 the new groups get 41 to 46 in creation order.
            // Max throws InvalidOperationException if no groups were loaded.
            int newGroupId = _allGroups.Max(x => x.Id);

            // First picks the first Security group in load order and throws if none exists. If
            // several groups share the type, only that first one gets the new child.
            DeviceSettingsGroup securityGrp = _allGroups.First(x => x.Type == DeviceSettingsGroupType.Security);

            // Pre-increment means this first new group takes max plus one.
            var httpsGroup = new DeviceSettingsGroup(++newGroupId)
            {
                RequiredFWVersion = fwVersion,
                Type = DeviceSettingsGroupType.Security_HttpHttpsConnection
            };
            // The new group becomes a child through the parent's loaded ChildGroups collection.
            securityGrp.ChildGroups.Add(httpsGroup);

            // The group is attached as Added before GetTemporaryId is read. The returned value,
            // not the id passed to the constructor, is what the three firewall settings below use
            // as GroupId.
            repoDeviceSettingsGroup.Attach(httpsGroup, Microsoft.EntityFrameworkCore.EntityState.Added);
            int httpsTempID = repoDeviceSettingsGroup.GetTemporaryId(httpsGroup);

            // Parent of type All. Its new child sets ChildGroups to null explicitly and sets
            // neither RequiredFWVersion nor RequiredFeaturePacks.
            DeviceSettingsGroup zoomAppGrp = _allGroups.First(x => x.Type == DeviceSettingsGroupType.All);

            var zoomGroup = new DeviceSettingsGroup(++newGroupId)
            {
                Type = DeviceSettingsGroupType.Zoom,
                ChildGroups = null
            };
            // As with the Security child, the group is added to the parent's collection before it
            // is attached.
            zoomAppGrp.ChildGroups.Add(zoomGroup);

            repoDeviceSettingsGroup.Attach(zoomGroup, Microsoft.EntityFrameworkCore.EntityState.Added);
            // Temporary id used by the four settings staged later in the block that follows the
            // WebRTC entries.
            int zoomCBTempID = repoDeviceSettingsGroup.GetTemporaryId(zoomGroup);

            // Parent of the four log-level groups that follow. Each one is attached, then added to
            // this parent's ChildGroups, then its temporary id is read. This is the reverse of the
            // add-then-attach order used for the first two groups.
            DeviceSettingsGroup GeneralAdvLog = _allGroups.First(x => x.Type == DeviceSettingsGroupType.General_AdvancedLogging);

            // RequiredFeaturePacks is set on all four log-level groups: None on this one and on
            // the last two, and Capture on the next one only.
            var newGroup_RCD = new DeviceSettingsGroup(++newGroupId)
            {
                RequiredFWVersion = fwVersion,
                Type = DeviceSettingsGroupType.LogLevel_ZoomRcd,
                ChildGroups = null,
                RequiredFeaturePacks = CBFeaturePack.None
            };
            // Attaching before GetTemporaryId is what makes the id below available for the
            // matching debug-level setting.
            repoDeviceSettingsGroup.Attach(newGroup_RCD, Microsoft.EntityFrameworkCore.EntityState.Added);
            GeneralAdvLog.ChildGroups.Add(newGroup_RCD);
            int zoomRCDGroupTempID = repoDeviceSettingsGroup.GetTemporaryId(newGroup_RCD);

            var newGroup_Panopto = new DeviceSettingsGroup(++newGroupId)
            {
                RequiredFWVersion = fwVersion,
                Type = DeviceSettingsGroupType.LogLevel_Panopto,
                ChildGroups = null,
                RequiredFeaturePacks = CBFeaturePack.Capture
            };
            repoDeviceSettingsGroup.Attach(newGroup_Panopto, Microsoft.EntityFrameworkCore.EntityState.Added);
            GeneralAdvLog.ChildGroups.Add(newGroup_Panopto);
            int panoptoGroupTempID = repoDeviceSettingsGroup.GetTemporaryId(newGroup_Panopto);

            var newGroup_Netdrive = new DeviceSettingsGroup(++newGroupId)
            {
                RequiredFWVersion = fwVersion,
                Type = DeviceSettingsGroupType.LogLevel_Netdrive,
                ChildGroups = null,
                RequiredFeaturePacks = CBFeaturePack.None
            };
            repoDeviceSettingsGroup.Attach(newGroup_Netdrive, Microsoft.EntityFrameworkCore.EntityState.Added);
            GeneralAdvLog.ChildGroups.Add(newGroup_Netdrive);
            int netdriveGroupTempID = repoDeviceSettingsGroup.GetTemporaryId(newGroup_Netdrive);

            var newGroup_Audio = new DeviceSettingsGroup(++newGroupId)
            {
                RequiredFWVersion = fwVersion,
                Type = DeviceSettingsGroupType.LogLevel_Audio,
                ChildGroups = null,
                RequiredFeaturePacks = CBFeaturePack.None
            };
            repoDeviceSettingsGroup.Attach(newGroup_Audio, Microsoft.EntityFrameworkCore.EntityState.Added);
            GeneralAdvLog.ChildGroups.Add(newGroup_Audio);
            // Last of the six pre-increments, so with a highest existing Id of 40 this group gets
            // 46.
            int audioGroupTempID = repoDeviceSettingsGroup.GetTemporaryId(newGroup_Audio);

            // Device Types assignment
            {
                // Loads every device type once; the three filters below run against this in-memory
                // collection.
                ICollection<DeviceType> deviceTypes = unitOfWork.GetRepository<DeviceType>().GetAll(true, null, true);

                {
                    // This is a deferred query, re-evaluated in its foreach. Equals is an ordinal,
                    // case-sensitive match on the type code, and a device type with a null Type
                    // would throw NullReferenceException. This set has four codes, the mirror set
                    // drops CBP, and the last set keeps only CB1.
                    IEnumerable<DeviceType> types = deviceTypes.Where(x => x.Type.Equals("CB1") ||
                                                              x.Type.Equals("CBC") ||
                                                              x.Type.Equals("CBP") ||
                                                              x.Type.Equals("CPP"));
                    IEnumerable<DeviceType> typesMirror = deviceTypes.Where(x => x.Type.Equals("CB1") ||
                                                                x.Type.Equals("CBC") ||
                                                                x.Type.Equals("CPP"));
                    IEnumerable<DeviceType> typesCB1Only = deviceTypes.Where(x => x.Type.Equals("CB1"));

                    // Each list becomes one group's SupportedDeviceTypes, but the list names
                    // differ from the groups they feed, so check the assignments after each loop.
                    // With no matching device types a list stays empty and its group supports no
                    // types.
                    List<DeviceSettingsGroupDeviceType> list = new();
                    List<DeviceSettingsGroupDeviceType> listMirror = new();
                    List<DeviceSettingsGroupDeviceType> listZoomCB = new();
                    List<DeviceSettingsGroupDeviceType> listMSZone = new();
                    List<DeviceSettingsGroupDeviceType> listMSAudio = new();
                    List<DeviceSettingsGroupDeviceType> listHDMI = new();
                    // Each of the four codes yields one link for the audio log-level group and one
                    // for the HTTP/HTTPS security group. Links hold the Group object rather than
                    // an id, so they follow the newly attached group.
                    foreach (DeviceType type in types)
                    {
                        listHDMI.Add(new DeviceSettingsGroupDeviceType() { Group = newGroup_Audio, TypeId = type.Id });
                        list.Add(new DeviceSettingsGroupDeviceType() { Group = httpsGroup, TypeId = type.Id });
                    }
                    // Assignment replaces the new group's SupportedDeviceTypes collection instead
                    // of appending to it.
                    newGroup_Audio.SupportedDeviceTypes = listHDMI;
                    httpsGroup.SupportedDeviceTypes = list;

                    // The three-code set feeds the first and third log-level groups and the group
                    // created under All. For example, a database holding CB1, CBC and CPP gives
                    // each of those groups three links.
                    foreach (DeviceType type in typesMirror)
                    {
                        listMSAudio.Add(new DeviceSettingsGroupDeviceType() { Group = newGroup_RCD, TypeId = type.Id });
                        listMSZone.Add(new DeviceSettingsGroupDeviceType() { Group = newGroup_Netdrive, TypeId = type.Id });
                        listMirror.Add(new DeviceSettingsGroupDeviceType() { Group = zoomGroup, TypeId = type.Id });
                    }
                    newGroup_RCD.SupportedDeviceTypes = listMSAudio;
                    newGroup_Netdrive.SupportedDeviceTypes = listMSZone;
                    zoomGroup.SupportedDeviceTypes = listMirror;

                    // Only CB1 links to the log-level group that requires the Capture feature
                    // pack. If no CB1 device type exists, that group ends with an empty list.
                    foreach (DeviceType type in typesCB1Only)
                    {
                        listZoomCB.Add(new DeviceSettingsGroupDeviceType() { Group = newGroup_Panopto, TypeId = type.Id });
                    }
                    newGroup_Panopto.SupportedDeviceTypes = listZoomCB;
                }
            }

            // Despite the nullable annotations, First never returns null. It throws when no group
            // has the type, so these three lookups fail before any setting is staged.
            DeviceSettingsGroup? genAppsGrp = _allGroups.First(x => x.Type == DeviceSettingsGroupType.General_Apps);
            DeviceSettingsGroup? loginViewerGrp = _allGroups.First(x => x.Type == DeviceSettingsGroupType.Login_Viewer);
            DeviceSettingsGroup? streamingGrp = _allGroups.First(x => x.Type == DeviceSettingsGroupType.Streaming_Config);

            // Stages all settings in one AddRange. Key is the enum member name from ToString for
            // every entry except the last, whose literal key differs from its Type name.
            // mirrorPinSize appears four times, all with Frontend source: once under the login
            // viewer group and once per mirror group. Each WebRTC_ServiceN group gets the
            // webconference setting numbered N minus one; for example, Service1 gets
            // webconference_nativ_support and Service2 gets webconference1_nativ_support.
            repoDeviceSetting.AddRange(new DeviceSetting[]
            {
            new DeviceSetting()
            {
                // Settings under existing groups take the loaded group's Id. Settings under the
                // six new groups take the temporary ids read after attaching. The WebRTC, mirror,
                // HDMI and final lookups call First inline, so any missing group type throws while
                // this array is being built.
                GroupId = genAppsGrp.Id,
                Type = DeviceSettingType.eddystone_discovery,
                Key = DeviceSettingType.eddystone_discovery.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = genAppsGrp.Id,
                Type = DeviceSettingType.eddystone_interface,
                Key = DeviceSettingType.eddystone_interface.ToString(),
                Source = SettingSource.Backend
            },

            // New Adv. Logging Levels
            new DeviceSetting()
            {
                GroupId = zoomRCDGroupTempID,
                Type = DeviceSettingType.debug_level_zoomrcd,
                Key = DeviceSettingType.debug_level_zoomrcd.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = panoptoGroupTempID,
                Type = DeviceSettingType.debug_level_panopto,
                Key = DeviceSettingType.debug_level_panopto.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = netdriveGroupTempID,
                Type = DeviceSettingType.debug_level_netdrive,
                Key = DeviceSettingType.debug_level_netdrive.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = audioGroupTempID,
                Type = DeviceSettingType.debug_level_audio,
                Key = DeviceSettingType.debug_level_audio.ToString(),
                Source = SettingSource.Backend
            },

            // New Viewer PIN settings
            new DeviceSetting()
            {
                GroupId = loginViewerGrp.Id,
                Type = DeviceSettingType.webbrowser_viewer_pin_support,
                Key = DeviceSettingType.webbrowser_viewer_pin_support.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = loginViewerGrp.Id,
                Type = DeviceSettingType.dynamic_mirroring_pin_mode,
                Key = DeviceSettingType.dynamic_mirroring_pin_mode.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = loginViewerGrp.Id,
                Type = DeviceSettingType.dynamic_mirroring_pin_reset_time_min,
                Key = DeviceSettingType.dynamic_mirroring_pin_reset_time_min.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = loginViewerGrp.Id,
                Type = DeviceSettingType.mirrorPinSize,
                Key = DeviceSettingType.mirrorPinSize.ToString(),
                Source = SettingSource.Frontend
            },

            // HTTP/HTTPS Default Action Setting
            new DeviceSetting()
            {
                GroupId = httpsTempID,
                Type = DeviceSettingType.firewall_lan1_http_https_action,
                Key = DeviceSettingType.firewall_lan1_http_https_action.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = httpsTempID,
                Type = DeviceSettingType.firewall_lan2_http_https_action,
                Key = DeviceSettingType.firewall_lan2_http_https_action.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = httpsTempID,
                Type = DeviceSettingType.firewall_wlan_http_https_action,
                Key = DeviceSettingType.firewall_wlan_http_https_action.ToString(),
                Source = SettingSource.Backend
            },

            // New WebRTC native support toggle (for all 10 services)
            new DeviceSetting()
            {
                GroupId = _allGroups.First(x => x.Type == DeviceSettingsGroupType.WebRTC_Service1).Id,
                Type = DeviceSettingType.webconference_nativ_support,
                Key = DeviceSettingType.webconference_nativ_support.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = _allGroups.First(x => x.Type == DeviceSettingsGroupType.WebRTC_Service2).Id,
                Type = DeviceSettingType.webconference1_nativ_support,
                Key = DeviceSettingType.webconference1_nativ_support.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = _allGroups.First(x => x.Type == DeviceSettingsGroupType.WebRTC_Service3).Id,
                Type = DeviceSettingType.webconference2_nativ_support,
                Key = DeviceSettingType.webconference2_nativ_support.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = _allGroups.First(x => x.Type == DeviceSettingsGroupType.WebRTC_Service4).Id,
                Type = DeviceSettingType.webconference3_nativ_support,
                Key = DeviceSettingType.webconference3_nativ_support.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = _allGroups.First(x => x.Type == DeviceSettingsGroupType.WebRTC_Service5).Id,
                Type = DeviceSettingType.webconference4_nativ_support,
                Key = DeviceSettingType.webconference4_nativ_support.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = _allGroups.First(x => x.Type == DeviceSettingsGroupType.WebRTC_Service6).Id,
                Type = DeviceSettingType.webconference5_nativ_support,
                Key = DeviceSettingType.webconference5_nativ_support.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = _allGroups.First(x => x.Type == DeviceSettingsGroupType.WebRTC_Service7).Id,
                Type = DeviceSettingType.webconference6_nativ_support,
                Key = DeviceSettingType.webconference6_nativ_support.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = _allGroups.First(x => x.Type == DeviceSettingsGroupType.WebRTC_Service8).Id,
                Type = DeviceSettingType.webconference7_nativ_support,
                Key = DeviceSettingType.webconference7_nativ_support.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = _allGroups.First(x => x.Type == DeviceSettingsGroupType.WebRTC_Service9).Id,
                Type = DeviceSettingType.webconference8_nativ_support,
                Key = DeviceSettingType.webconference8_nativ_support.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = _allGroups.First(x => x.Type == DeviceSettingsGroupType.WebRTC_Service10).Id,
                Type = DeviceSettingType.webconference9_nativ_support,
                Key = DeviceSettingType.webconference9_nativ_support.ToString(),
                Source = SettingSource.Backend
            },

            // New Zoom Configuration
            new DeviceSetting()
            {
                GroupId = zoomCBTempID,
                Type = DeviceSettingType.zoom_master_switch,
                Key = DeviceSettingType.zoom_master_switch.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = zoomCBTempID,
                Type = DeviceSettingType.zoom_api_key,
                Key = DeviceSettingType.zoom_api_key.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = zoomCBTempID,
                Type = DeviceSettingType.zoom_api_secret,
                Key = DeviceSettingType.zoom_api_secret.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = zoomCBTempID,
                Type = DeviceSettingType.zoom_content,
                Key = DeviceSettingType.zoom_content.ToString(),
                Source = SettingSource.Backend
            },

            // New RTSP Default Action Setting
            new DeviceSetting()
            {
                GroupId = streamingGrp.Id,
                Type = DeviceSettingType.firewall_lan1_rtsp_action,
                Key = DeviceSettingType.firewall_lan1_rtsp_action.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = streamingGrp.Id,
                Type = DeviceSettingType.firewall_lan2_rtsp_action,
                Key = DeviceSettingType.firewall_lan2_rtsp_action.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = streamingGrp.Id,
                Type = DeviceSettingType.firewall_wlan_rtsp_action,
                Key = DeviceSettingType.firewall_wlan_rtsp_action.ToString(),
                Source = SettingSource.Backend
            },

            // New Mirror Pin Size
            new DeviceSetting()
            {
                GroupId = _allGroups.First(x => x.Type == DeviceSettingsGroupType.Mirror_Miracast).Id,
                Type = DeviceSettingType.mirrorPinSize,
                Key = DeviceSettingType.mirrorPinSize.ToString(),
                Source = SettingSource.Frontend
            },
            new DeviceSetting()
            {
                GroupId = _allGroups.First(x => x.Type == DeviceSettingsGroupType.Mirror_Airplay).Id,
                Type = DeviceSettingType.mirrorPinSize,
                Key = DeviceSettingType.mirrorPinSize.ToString(),
                Source = SettingSource.Frontend
            },
            new DeviceSetting()
            {
                GroupId = _allGroups.First(x => x.Type == DeviceSettingsGroupType.Mirror_vCast).Id,
                Type = DeviceSettingType.mirrorPinSize,
                Key = DeviceSettingType.mirrorPinSize.ToString(),
                Source = SettingSource.Frontend
            },
            
            // HDMI Max Resolution
            new DeviceSetting()
            {
                GroupId = _allGroups.First(x => x.Type == DeviceSettingsGroupType.Input_HDMI1).Id,
                Type = DeviceSettingType.hdmi_input_1_max_resolution,
                Key = DeviceSettingType.hdmi_input_1_max_resolution.ToString(),
                Source = SettingSource.Backend
            },
            new DeviceSetting()
            {
                GroupId = _allGroups.First(x => x.Type == DeviceSettingsGroupType.Input_HDMI2).Id,
                Type = DeviceSettingType.hdmi_input_2_max_resolution,
                Key = DeviceSettingType.hdmi_input_2_max_resolution.ToString(),
                Source = SettingSource.Backend
            },
            
            // Microsoft 365 setting with the key "office365_teams_source"
            new DeviceSetting()
            {
                GroupId = _allGroups.First(x => x.Type == DeviceSettingsGroupType.Microsoft365).Id,
                Type = DeviceSettingType.microsoft365_teams_source,
                Key = "office365_teams_source",
                Source = SettingSource.Backend
            },
            });
        }
    }
}
