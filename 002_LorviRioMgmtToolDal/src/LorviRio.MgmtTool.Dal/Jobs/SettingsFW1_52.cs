/*
 * Applies the firmware 1.52 changes to the settings data model as a one-time job. DoWork loads all
 * settings groups with their child groups and device-type links. It copies each group's feature
 * pack, required version and obsolete version down onto that group's per-device-type links, then
 * clears the feature pack on the group itself. TreatWorkaround4CCP then reworks the recording,
 * streaming and lecture-capture groups for the CCP device type. Finally, two new groups are hung
 * under the login and mirror groups, linked to the CB device types, and filled together with a
 * batch of new settings in existing groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Dal.Jobs
{
    /// <summary>
    /// One-time job whose whole effect happens in DoWork; the base class receives the logger.
    /// </summary>
    public class SettingsFW1_52 : OneTimeJob
    {
        public SettingsFW1_52(Microsoft.Extensions.Logging.ILogger<OneTimeJob> logger) : base(logger)
        {
        }

        /// <summary>
        /// The Guid is parsed from a constant literal on every access, so every call returns the
        /// same identifier.
        /// </summary>
        public override Guid JobId => Guid.Parse("4bc07a01-6ff4-4085-bf83-c8ac9d5f889d");
        public override DateTime DateOfCoding => new(2022, 2, 7, 21, 50, 0);

        protected override void DoWork(IUnitOfWork unitOfWork)
        {
            // Quirk code for CCP Login options: connection_id...
            const string FW_VERSION = "1.52";
            //required to exist
            IGenericRepository<DeviceSettingsGroup> dsgRepo = unitOfWork.GetRepository<DeviceSettingsGroup>();
            //required to exist
            IGenericRepository<DeviceSetting> dsRepo = unitOfWork.GetRepository<DeviceSetting>();

            // device types
            IGenericRepository<DeviceType> deviceTypeRepo = unitOfWork.GetRepository<DeviceType>();

            // Quirk code for CCP Login options: connection_id...
            const string ccpHwType = "CCP";

            // Quirk code for CCP Login options: add new setting groups
            ICollection<DeviceSettingsGroup> groups = dsgRepo.GetAll(false, src => 
                src.Include(s => s.ChildGroups).Include(t => t.SupportedDeviceTypes), false);
            // New group ids are assigned by counting up from this maximum. Max throws
            // InvalidOperationException when no group exists, so the job assumes a populated
            // table.
            int groupId = groups.Max(x => x.Id);

            // All device types are loaded once and filtered in memory below.
            ICollection<DeviceType> deviceTypes = deviceTypeRepo.GetAll(true, null, true);

            // Where is deferred, so the filter only runs when the loop that links the new groups
            // enumerates it.
            var hwTypesWithCB = deviceTypes.Where(x => x.RallaRenVersion == RallaRenVersion.CB);

            // First throws if no device type has the type "CCP", so the job stops before any
            // change is made.
            DeviceType ccp = deviceTypes.First(x => x.Type == ccpHwType);
            // Each of these lookups throws if its group type is missing. Every listed group must
            // already exist.
            DeviceSettingsGroup login = groups.First(x => x.Type == DeviceSettingsGroupType.Login);
            DeviceSettingsGroup mirror = groups.First(x => x.Type == DeviceSettingsGroupType.Mirror);
            DeviceSettingsGroup mirror_miracast = groups.First(x => x.Type == DeviceSettingsGroupType.Mirror_Miracast);
            // The ++groupId prefix gives the new groups consecutive ids above the existing
            // maximum. With a maximum of 120, this group gets 121 and the next one gets 122.
            DeviceSettingsGroup dsgConnectionID = new(++groupId)
            {
                RequiredFWVersion = FW_VERSION,
                Type = DeviceSettingsGroupType.Login_ConnectionID
            };

            // Unlike dsgConnectionID, this group is not attached through dsgRepo. It only reaches
            // the data through mirror.ChildGroups.
            DeviceSettingsGroup dsgVSolutionApp = new(++groupId)
            {
                RequiredFWVersion = FW_VERSION,
                Type = DeviceSettingsGroupType.Mirror_vSolutionApp
            };

            // Several of these existing groups are only used for their Id when the new settings
            // are created below.
            DeviceSettingsGroup dsgZoom = groups.First(x => x.Type == DeviceSettingsGroupType.Zoom);
            DeviceSettingsGroup dsgLogLevel_ZoomRcd = groups.First(x => x.Type == DeviceSettingsGroupType.LogLevel_ZoomRcd);
            DeviceSettingsGroup dsgUsb1 = groups.First(x => x.Type == DeviceSettingsGroupType.Input_USBDevice1);
            DeviceSettingsGroup dsgUsb2 = groups.First(x => x.Type == DeviceSettingsGroupType.Input_USBDevice2);
            DeviceSettingsGroup dsgBrowser = groups.First(x => x.Type == DeviceSettingsGroupType.General_Browser);
            DeviceSettingsGroup dsgRevShell = groups.First(x => x.Type == DeviceSettingsGroupType.Security_ReverseShell);
            DeviceSettingsGroup dsgRecordingLectureCapture = groups.First(x => x.Type == DeviceSettingsGroupType.Recording_LectureCapture);
            DeviceSettingsGroup dsgLectureCapture = groups.First(x => x.Type == DeviceSettingsGroupType.LectureCapture_LectureCapture);
            DeviceSettingsGroup dsgVMeeting = groups.First(x => x.Type == DeviceSettingsGroupType.vMeeting);
            DeviceSettingsGroup dsgOutput_HDMIResolution = groups.First(x => x.Type == DeviceSettingsGroupType.Output_HDMIResolution);

            // Quirk code for CCP Login options: add min required FWVersion, delete old FeaturePack Definitions, because min required FWVersion are sufficent
            foreach (DeviceSettingsGroup g in groups)
            {
                //when one device concept dies well, we just have either the requirdVersion or the FeaturePacks
                foreach(DeviceSettingsGroupDeviceType dsgdt in g.SupportedDeviceTypes)
                {
                    // The copy must happen before RequiredFeaturePacks is reset at the end of this
                    // loop; otherwise every link would receive None.
                    dsgdt.RequiredFeaturePack = g.RequiredFeaturePacks;
                    // A version only belongs in FeaturePackRequiredSinceFWVersion when a pack is
                    // actually required. A group with Capture and RequiredFWVersion "1.40" gives
                    // its links Capture and "1.40". A group with None gives them an empty string.
                    dsgdt.FeaturePackRequiredSinceFWVersion = g.RequiredFeaturePacks == CBFeaturePack.None ? "" : g.RequiredFWVersion;
                    dsgdt.RequiredFWVersion = g.RequiredFWVersion;
                    dsgdt.ObsoleteSinceFWVersion = g.ObsoleteSinceFWVersion;
                }

                // After the move, feature-pack requirements live only on the per-device-type
                // links.
                g.RequiredFeaturePacks = CBFeaturePack.None;
            }

            // This runs after the copy loop. CCP links created inside it keep the pack and version
            // passed to AddSupportedDeviceType, because the loop has already finished and cannot
            // overwrite them.
            TreatWorkaround4CCP(dsgRepo, groups, ccp, FW_VERSION);

            // The login group gains the connection-id group as a child, and the mirror group gains
            // the app group.
            dsgRepo.Attach(dsgConnectionID, EntityState.Added);
            login.ChildGroups.Add(dsgConnectionID);
            mirror.ChildGroups.Add(dsgVSolutionApp);

            // Every CB device type gets the connection-id group. The app group goes to every CB
            // device type except the one with type "CPR".
            foreach (DeviceType t in hwTypesWithCB)
            {
                dsgConnectionID.AddSupportedDeviceType(t);
                if (t.Type != "CPR")
                {
                    dsgVSolutionApp.AddSupportedDeviceType(t);
                }
            }

            // Settings in the two new groups point at the group objects, because those groups are
            // being added in this same job. Settings in existing groups use GroupId. All of them
            // are Backend except avoidInfinityMirrorVApp, which is Frontend.
            dsRepo.AddRange(new List<DeviceSetting>
            {
                new DeviceSetting { Key = "connection_id_enable", Type = DeviceSettingType.connection_id_enable, Group = dsgConnectionID, Source = SettingSource.Backend },
                new DeviceSetting { Key = "connection_id_interface", Type = DeviceSettingType.connection_id_interface, Group = dsgConnectionID, Source = SettingSource.Backend },

                new DeviceSetting { Key = "zoom_enable_record", Type = DeviceSettingType.zoom_enable_record, GroupId = dsgZoom.Id, Source = SettingSource.Backend },
                new DeviceSetting { Key = "zoom_local_account", Type = DeviceSettingType.zoom_local_account, GroupId = dsgZoom.Id, Source = SettingSource.Backend },
                new DeviceSetting { Key = "debug_level_zoomd", Type = DeviceSettingType.debug_level_zoomd, GroupId = dsgLogLevel_ZoomRcd.Id, Source = SettingSource.Backend },

                new DeviceSetting { Key = "uvc_input0_video_mode", Type = DeviceSettingType.uvc_input0_video_mode, GroupId = dsgUsb1.Id, Source = SettingSource.Backend },
                new DeviceSetting { Key = "uvc_input1_video_mode", Type = DeviceSettingType.uvc_input1_video_mode, GroupId = dsgUsb2.Id, Source = SettingSource.Backend },

                new DeviceSetting { Key = "browser_shortcut0_enabled", Type = DeviceSettingType.browser_shortcut0_enabled, GroupId = dsgBrowser.Id, Source = SettingSource.Backend },
                new DeviceSetting { Key = "browser_shortcut1_enabled", Type = DeviceSettingType.browser_shortcut1_enabled, GroupId = dsgBrowser.Id, Source = SettingSource.Backend },
                new DeviceSetting { Key = "browser_shortcut2_enabled", Type = DeviceSettingType.browser_shortcut2_enabled, GroupId = dsgBrowser.Id, Source = SettingSource.Backend },
                new DeviceSetting { Key = "browser_shortcut3_enabled", Type = DeviceSettingType.browser_shortcut3_enabled, GroupId = dsgBrowser.Id, Source = SettingSource.Backend },

                new DeviceSetting { Key = "browser_shortcut1_url", Type = DeviceSettingType.browser_shortcut1_url, GroupId = dsgBrowser.Id, Source = SettingSource.Backend },
                new DeviceSetting { Key = "browser_shortcut2_url", Type = DeviceSettingType.browser_shortcut2_url, GroupId = dsgBrowser.Id, Source = SettingSource.Backend },
                new DeviceSetting { Key = "browser_shortcut3_url", Type = DeviceSettingType.browser_shortcut3_url, GroupId = dsgBrowser.Id, Source = SettingSource.Backend },

                new DeviceSetting { Key = "browser_shortcut0_name", Type = DeviceSettingType.browser_shortcut0_name, GroupId = dsgBrowser.Id, Source = SettingSource.Backend },
                new DeviceSetting { Key = "browser_shortcut1_name", Type = DeviceSettingType.browser_shortcut1_name, GroupId = dsgBrowser.Id, Source = SettingSource.Backend },
                new DeviceSetting { Key = "browser_shortcut2_name", Type = DeviceSettingType.browser_shortcut2_name, GroupId = dsgBrowser.Id, Source = SettingSource.Backend },
                new DeviceSetting { Key = "browser_shortcut3_name", Type = DeviceSettingType.browser_shortcut3_name, GroupId = dsgBrowser.Id, Source = SettingSource.Backend },

                new DeviceSetting { Key = "panopto_client_id", Type = DeviceSettingType.panopto_client_id, GroupId = dsgRecordingLectureCapture.Id, Source = SettingSource.Backend },
                new DeviceSetting { Key = "panopto_client_secret", Type = DeviceSettingType.panopto_client_secret, GroupId = dsgRecordingLectureCapture.Id, Source = SettingSource.Backend },

                new DeviceSetting { Key = "reverse_shell_webpage_redirect", Type = DeviceSettingType.reverse_shell_webpage_redirect, GroupId = dsgRevShell.Id, Source = SettingSource.Backend },
                new DeviceSetting { Key = "reverse_shell_gdb_debug_support", Type = DeviceSettingType.reverse_shell_gdb_debug_support, GroupId = dsgRevShell.Id, Source = SettingSource.Backend },
                new DeviceSetting { Key = "vmeeting_file_upload", Type = DeviceSettingType.vmeeting_file_upload, GroupId = dsgVMeeting.Id, Source = SettingSource.Backend },
                new DeviceSetting { Key = "main_resolution", Type = DeviceSettingType.main_resolution, GroupId = dsgOutput_HDMIResolution.Id, Source = SettingSource.Backend},

                new DeviceSetting { Key = "avoidInfinityMirrorVApp", Type = DeviceSettingType.avoidInfinityMirrorVApp, Group = dsgVSolutionApp, Source = SettingSource.Frontend },

                new DeviceSetting { Key = "miracast_low_video_latency_mode", Type = DeviceSettingType.miracast_low_video_latency_mode, GroupId = mirror_miracast.Id, Source = SettingSource.Backend }
            });
        }

        /// <summary>
        /// Reworks the recording, streaming, webcast and lecture-capture groups for the CCP device
        /// type, using version for the new links and the obsolete markers. Every group fetched here
        /// must exist, or First throws.
        /// </summary>
        private static void TreatWorkaround4CCP(IGenericRepository<DeviceSettingsGroup> dsgRepo, ICollection<DeviceSettingsGroup> groups, DeviceType ccp, string version)
        {
            DeviceSettingsGroup dsgLectureCapture = groups.First(x => x.Type == DeviceSettingsGroupType.LectureCapture);
            DeviceSettingsGroup dsgLectureCapture_LectureCapture = groups.First(x => x.Type == DeviceSettingsGroupType.LectureCapture_LectureCapture);
            DeviceSettingsGroup dsgLectureCapture_Recording = groups.First(x => x.Type == DeviceSettingsGroupType.LectureCapture_Recording);
            DeviceSettingsGroup dsgLectureCapture_Webcasting = groups.First(x => x.Type == DeviceSettingsGroupType.LectureCapture_Webcasting);
            DeviceSettingsGroup dsgStreaming = groups.First(x => x.Type == DeviceSettingsGroupType.Streaming);
            DeviceSettingsGroup dsgRecording = groups.First(x => x.Type == DeviceSettingsGroupType.Recording);
            DeviceSettingsGroup dsgRecording_LectureCapture = groups.First(x => x.Type == DeviceSettingsGroupType.Recording_LectureCapture);
            DeviceSettingsGroup dsgRecording_Config = groups.First(x => x.Type == DeviceSettingsGroupType.Recording_Config);
            DeviceSettingsGroup dsgStreaming_Config = groups.First(x => x.Type == DeviceSettingsGroupType.Streaming_Config);
            DeviceSettingsGroup dsgWebcast_Config = groups.First(x => x.Type == DeviceSettingsGroupType.Webcast_Config);
            DeviceSettingsGroup dsgLogLevel_Webcast = groups.First(x => x.Type == DeviceSettingsGroupType.LogLevel_Webcast);
            DeviceSettingsGroup dsgLogLevel_Opencast = groups.First(x => x.Type == DeviceSettingsGroupType.LogLevel_Opencast);
            DeviceSettingsGroup dsgLogLevel_Panopto = groups.First(x => x.Type == DeviceSettingsGroupType.LogLevel_Panopto);
            // Quirk code for CCP Login options: Rec, Streaming, Web, Panopto, LectureCaputure, LectureCapture_Recording, LectureCapture_Webcasting Streaming_Config
            MarkNonCcpFeaturepackObsolet(ccp, dsgWebcast_Config);
            // Marking runs before any CCP links are added below. It therefore only touches the
            // links that existed before this job, and it skips CCP itself through the TypeId
            // check.
            MarkNonCcpFeaturepackObsolet(ccp, dsgLogLevel_Webcast);
            MarkNonCcpFeaturepackObsolet(ccp, dsgLogLevel_Opencast);
            MarkNonCcpFeaturepackObsolet(ccp, dsgLogLevel_Panopto);
            MarkNonCcpFeaturepackObsolet(ccp, dsgRecording_LectureCapture);

            // These three log-level groups give CCP the Capture feature pack with required version
            // "1.48" rather than version.
            dsgLogLevel_Opencast.AddSupportedDeviceType(ccp, "1.48", CBFeaturePack.Capture);
            dsgLogLevel_Panopto.AddSupportedDeviceType(ccp, "1.48", CBFeaturePack.Capture);
            dsgLogLevel_Webcast.AddSupportedDeviceType(ccp, "1.48", CBFeaturePack.Capture);

            // All four lecture-capture groups, the parent last, are made obsolete from version at
            // both group and link level, then saved through dsgRepo.Update.
            MarkAsObsolete(dsgRepo, dsgLectureCapture_LectureCapture, version);
            MarkAsObsolete(dsgRepo, dsgLectureCapture_Recording, version);
            MarkAsObsolete(dsgRepo, dsgLectureCapture_Webcasting, version);
            MarkAsObsolete(dsgRepo, dsgLectureCapture, version);

            // These groups, including the replacement recording/lecture-capture group, now offer
            // CCP the Capture pack from version onward.
            dsgStreaming.AddSupportedDeviceType(ccp, version, CBFeaturePack.Capture);
            dsgRecording.AddSupportedDeviceType(ccp, version, CBFeaturePack.Capture);
            dsgRecording_LectureCapture.AddSupportedDeviceType(ccp, version, CBFeaturePack.Capture);
            dsgRecording_Config.AddSupportedDeviceType(ccp, version, CBFeaturePack.Capture);
            dsgStreaming_Config.AddSupportedDeviceType(ccp, version, CBFeaturePack.Capture);
            dsgWebcast_Config.AddSupportedDeviceType(ccp, version, CBFeaturePack.Capture);
        }

        /// <summary>
        /// Sets the feature-pack obsolete version on every device-type link of group whose type is
        /// not CCP. The CCP link stays as it is.
        /// </summary>
        private static void MarkNonCcpFeaturepackObsolet(DeviceType ccp, DeviceSettingsGroup group)
        {
            foreach (var setting in group.SupportedDeviceTypes)
            {
                // The comparison is by id, so a link is recognised as CCP even without its
                // navigation property loaded.
                if (setting.TypeId != ccp.Id)
                {
                    // The literal "1.52" is used here instead of the version parameter; it matches
                    // FW_VERSION in DoWork.
                    setting.FeaturePackObsoletSinceFWVersion = "1.52";
                }
            }
        }

        /// <summary>
        /// Marks the given group and only its first device-type link as obsolete from version, then
        /// sends the group to dsgRepo.Update by its Id.
        /// </summary>
        private static void MarkAsObsolete(IGenericRepository<DeviceSettingsGroup> dsgRepo, DeviceSettingsGroup ccp_LectureCapture_LectureCapture, string version)
        {
            // Group-level marker; the link-level marker follows.
            ccp_LectureCapture_LectureCapture.ObsoleteSinceFWVersion = version;
            //CCP_LectureCapture_LectureCapture required to be "active" in Method Treat_Workaround_4_CCP for the renderer
            ccp_LectureCapture_LectureCapture.SupportedDeviceTypes.First().ObsoleteSinceFWVersion = version;
            // First in the line above throws if the group has no device-type links, so each group
            // passed in must have at least one.
            dsgRepo.Update(ccp_LectureCapture_LectureCapture, ccp_LectureCapture_LectureCapture.Id);
        }
    }
}
