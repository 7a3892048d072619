/*
 * Names every device setting key the data layer keeps, one member per key and none with an
 * explicit value, so each member's stored int is its position in the declaration:
 * wvsolution_mdns_service is 0, and customCommandButtons__button4__commandIndex, the last of 272
 * members, is 271. The comment headings group members under job names such as SettingsFW1_62, and
 * that job builds a setting's Key with Type.ToString(), so the member name is also the stored key
 * text. Inserting, removing or reordering a member renumbers every later member, and stored ints
 * then point to other keys.
 */
namespace LorviRio.MgmtTool.Dal.Enums;

/// <summary>
/// Device setting keys ("__" stands for the key path separator "/"). Stored as int: append new members at the end only.
/// </summary>
public enum DeviceSettingType
{
    // InitialData
    wvsolution_mdns_service, uvc_input0_mode, uvc_input1_mode, stream_input0_mode, stream_input0_name,
    /// <summary>
    /// Each of stream inputs 0 to 3 takes five consecutive values in the order mode, name, url,
    /// type, low_latency: input 0 holds 3 to 7, so stream_input0_url is 5, and input 1 starts at 8.
    /// </summary>
    stream_input0_url, stream_input0_type, stream_input0_low_latency, stream_input1_mode, stream_input1_name,
    stream_input1_url, stream_input1_type, stream_input1_low_latency, stream_input2_mode, stream_input2_name,
    stream_input2_url, stream_input2_type, stream_input2_low_latency, stream_input3_mode, stream_input3_name,
    /// <summary>
    /// stream_input3_low_latency is 22, which ends the first block of inputs, while the next stream
    /// input member, stream_input4_mode, is 82. Inputs 0 to 3 and 4 to 19 are therefore not one run
    /// of values, and an input's members can't be reached by an offset from stream_input0_mode.
    /// </summary>
    stream_input3_url, stream_input3_type, stream_input3_low_latency,
    // SettingDynamicMirroringPin
    dynamic_mirroring_pin_mode, dynamic_mirroring_pin_reset_time_min,
    // SettingPIPStreamInput
    pip_stream_input_index,
    // SettingvMatrixExternalTemplateChange
    matrixIgnoreTemplates,
    // SettingTLSConnection
    tls_1_0_support,
    // SettingsFW1_36
    eddystone_discovery, eddystone_interface, debug_level_zoomrcd, debug_level_panopto, debug_level_netdrive,
    debug_level_audio, webbrowser_viewer_pin_support, mirrorPinSize, firewall_lan1_http_https_action,
    firewall_lan2_http_https_action, firewall_wlan_http_https_action, webconference_nativ_support,
    /// <summary>
    /// webconference_nativ_support (39) and webconference1_nativ_support to
    /// webconference9_nativ_support (40 to 48) form ten consecutive values.
    /// </summary>
    webconference1_nativ_support, webconference2_nativ_support, webconference3_nativ_support,
    webconference4_nativ_support, webconference5_nativ_support, webconference6_nativ_support,
    webconference7_nativ_support, webconference8_nativ_support, webconference9_nativ_support, zoom_master_switch,
    zoom_api_key, zoom_api_secret, zoom_content, firewall_lan1_rtsp_action, firewall_lan2_rtsp_action,
    firewall_wlan_rtsp_action, hdmi_input_1_max_resolution, hdmi_input_2_max_resolution, microsoft365_teams_source,
    // SettingsFW1_36j
    airplay_4k_mode,
    // SettingsFW1_38
    debug_level_framegrabber, debug_level_storage, uvc_input0_autostart2, uvc_input1_autostart2,
    // SettingsFW1_40
    _zoom_mode, zoom_name, zoom_id, zoom_password, zoom_vapp, _mgmt_subscribe_mode, mgmt_subscribe_host,
    microsoft365_teams_content, panopto_server_secret, byod_endless_mode,
    // SettingsFW1_42c
    webcast_youtube_privacy, webcast_youtube_title, webcast_youtube_refresh_token, hdmi_input_1_webrtc,
    hdmi_input_2_webrtc, microsoft365_local_account_active, microsoft365_local_account_user,
    /// <summary>
    /// From stream_input4_mode (82), each input n from 4 to 19 again takes five values in the same
    /// order, starting at 82 + 5 × (n − 4); for input 19 that gives 157, and
    /// stream_input19_low_latency is 161.
    /// </summary>
    microsoft365_local_account_pass, stream_input4_mode, stream_input4_name, stream_input4_url, stream_input4_type,
    stream_input4_low_latency, stream_input5_mode, stream_input5_name, stream_input5_url, stream_input5_type,
    stream_input5_low_latency, stream_input6_mode, stream_input6_name, stream_input6_url, stream_input6_type,
    stream_input6_low_latency, stream_input7_mode, stream_input7_name, stream_input7_url, stream_input7_type,
    stream_input7_low_latency, stream_input8_mode, stream_input8_name, stream_input8_url, stream_input8_type,
    stream_input8_low_latency, stream_input9_mode, stream_input9_name, stream_input9_url, stream_input9_type,
    stream_input9_low_latency, stream_input10_mode, stream_input10_name, stream_input10_url, stream_input10_type,
    stream_input10_low_latency, stream_input11_mode, stream_input11_name, stream_input11_url, stream_input11_type,
    stream_input11_low_latency, stream_input12_mode, stream_input12_name, stream_input12_url, stream_input12_type,
    stream_input12_low_latency, stream_input13_mode, stream_input13_name, stream_input13_url, stream_input13_type,
    stream_input13_low_latency, stream_input14_mode, stream_input14_name, stream_input14_url, stream_input14_type,
    stream_input14_low_latency, stream_input15_mode, stream_input15_name, stream_input15_url, stream_input15_type,
    stream_input15_low_latency, stream_input16_mode, stream_input16_name, stream_input16_url, stream_input16_type,
    stream_input16_low_latency, stream_input17_mode, stream_input17_name, stream_input17_url, stream_input17_type,
    stream_input17_low_latency, stream_input18_mode, stream_input18_name, stream_input18_url, stream_input18_type,
    stream_input18_low_latency, stream_input19_mode, stream_input19_name, stream_input19_url, stream_input19_type,
    /// <summary>
    /// The audio_mute members of inputs 0 to 19 follow as one run starting at 162, so
    /// stream_input{n}_audio_mute is 162 + n, ending at 181.
    /// </summary>
    stream_input19_low_latency, stream_input0_audio_mute, stream_input1_audio_mute, stream_input2_audio_mute,
    stream_input3_audio_mute, stream_input4_audio_mute, stream_input5_audio_mute, stream_input6_audio_mute,
    stream_input7_audio_mute, stream_input8_audio_mute, stream_input9_audio_mute, stream_input10_audio_mute,
    stream_input11_audio_mute, stream_input12_audio_mute, stream_input13_audio_mute, stream_input14_audio_mute,
    stream_input15_audio_mute, stream_input16_audio_mute, stream_input17_audio_mute, stream_input18_audio_mute,
    stream_input19_audio_mute,
    // SettingsFW1_44
    mirrorPinMainScreen, usb_mic_rec_stream, usb_mic_local_out, usb_speaker_webconf_split,
    // WlanCountry
    wlan_country,
    // SettingsFW1_46
    reverse_shell_enabled, reverse_shell_port, uiScalingSize, admin_message_enabled,
    // SettingsFW1_50
    panopto_instance_name, panopto_app_key, hdmi_input_1_no_audio, vmeeting_pin,
    // SettingsFW1_52
    connection_id_enable, connection_id_interface, zoom_enable_record, zoom_local_account, debug_level_zoomd,
    uvc_input0_video_mode, uvc_input1_video_mode, browser_shortcut0_enabled, browser_shortcut1_enabled,
    /// <summary>
    /// The browser shortcut members are not ordered by shortcut number: the four enabled flags take
    /// 202 to 205, the urls of shortcuts 1 to 3 take 206 to 208, and the names of shortcuts 0 to 3
    /// take 209 to 212.
    /// </summary>
    browser_shortcut2_enabled, browser_shortcut3_enabled, browser_shortcut1_url, browser_shortcut2_url,
    browser_shortcut3_url, browser_shortcut0_name, browser_shortcut1_name, browser_shortcut2_name,
    browser_shortcut3_name, panopto_client_id, panopto_client_secret, reverse_shell_webpage_redirect,
    reverse_shell_gdb_debug_support, vmeeting_file_upload, main_resolution, avoidInfinityMirrorVApp,
    miracast_low_video_latency_mode,
    // SettingsFW1_54
    screensaver_offline_filename, zoom_enable_join, airplayPinHdmi2, wv_framegrabber_hdcp_support,
    // SettingsFW1_56
    autoShowAnnotationMenu, system_analyze_enabled,
    // SettingsFW1_58
    statusBarSettings__ssid, viewerResolution, screensaver_hdmi_off_no_content, camera_back_function,
    // SettingsFW1_58b
    camera_back_enable_record,
    // SettingsFW1_60c
    room_controller_enabled, room_controller_host, room_controller_pathname, room_controller_cert,
    // SettingsFW1_62, SettingsFW1_62Fix
    webconference_screenshare_legacy_mode, control_screen_resolution, hdmi_out2_volume, hdmi_out1_volume,
    // SettingsFW1_63
    matrixCommandButtonsHdmi2, matrixCommandButtons,
    // SettingsFW1_68
    webcast_extern_source_index, webcast_extern_source_type, recording_extern_source_index,
    recording_extern_source_type, showConfMonitorName, confMonitorHdmi1Name, confMonitorHdmi2Name, debug_backtrace,
    // SettingsFW1_70
    change_background_while_presenting, splashScreenCustomTitle, splashScreenSlideDisplayTime,
    // SettingsFW1_74
    recording_safety_mode, recording_audio_only_support, splashScreenShowBackdrop,
    // settings code (Api)
    AdministratorRoleSettingsPassword, background__backgroundMode, device_networkLan2__ssl__caFileName,
    /// <summary>
    /// A double underscore is one separator, so device_networkLan2__ssl__caFileName (258) is the
    /// key path device_networkLan2/ssl/caFileName, while a single underscore stays part of a name
    /// segment.
    /// </summary>
    device_networkWlan__ssl__caFileName, device_network__ssl__caFileName, emergencyDisplay__displayMode,
    freestyleConnect__localeopsslot, ipcLocale__opsslot, lecture_capture__opencast__hasCertificate,
    lecture_capture__panopto__hasCertificate, user_login__ldapCaFileName, vmeeting__wallpaperMode,
    /// <summary>
    /// The four customCommandButtons members take 268 to 271, so a newly appended key gets 272 and
    /// no existing value moves.
    /// </summary>
    customCommandButtons__button1__commandIndex, customCommandButtons__button2__commandIndex,
    customCommandButtons__button3__commandIndex, customCommandButtons__button4__commandIndex
}
