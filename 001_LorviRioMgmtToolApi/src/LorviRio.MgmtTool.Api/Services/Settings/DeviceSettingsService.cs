/*
 * Downloads, parses, filters, merges, repacks and uploads device settings archives, and exports
 * and imports settings templates. A device's settings arrive through _cmds as an encrypted tar.
 * ExtractTar decrypts and unpacks it, and the result becomes one of two shapes: a
 * DeviceSettingsPack, whose XML and JSON settings files are matched against the settings cache, or
 * a descriptive SettingsArchive, which is driven by a metadata file inside the archive. Group
 * trees from the settings cache are sorted, filtered by firmware, device type and feature packs,
 * and passed through _mappings before going to the UI. Uploads run the other way: values are
 * written back into XML or JSON files, tarred, encrypted and sent, and a rollback restore also
 * appends this host's address and port. Templates are exported as an unencrypted tar holding a
 * JSON meta file and the raw template, and import rebuilds the device type from both.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text;
using System.Xml;
using AutoMapper;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharpCompress.Writers.Tar;
using LorviRio.MgmtTool.Api.Dto;
using SharpCompress.Common;
using SharpCompress.Readers;
using LorviRio.MgmtTool.Api.Exceptions;
using LorviRio.MgmtTool.Api.Helpers;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Api.Models;
using LorviRio.MgmtTool.Api.Models.Meta;
using LorviRio.MgmtTool.Api.Services.Settings.UiMappings;
using LorviRio.MgmtTool.Dal.Attributes;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Extensions;
using LorviRio.MgmtTool.Dal.Helpers;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Dal.Models.Unmapped;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Const;
using LorviRio.MgmtTool.Shared.Helpers;
using LorviRio.MgmtTool.Shared.Interfaces;
using LorviRio.MgmtTool.Shared.Models;
using LorviRio.MgmtTool.Shared.Services;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.Settings;

/// <summary>
/// Every device call here creates its own CancellationTokenSource from
/// DeviceManagementConfig.CommunicationTimeout, so each round trip gets a separate deadline. A
/// failed CommResults is either thrown as a communication exception or returned as false, depending
/// on the method.
/// </summary>
public class DeviceSettingsService : MtBaseService, IDeviceSettingsService
{
    private readonly IDeviceService _deviceService;
    private readonly RallaRenCommunicator.RallaRen.Commands _cmds;
    private readonly ICryptoService _cryptoService;
    private readonly SettingsManagementConfig _settingsMgmtConfig;
    private readonly DeviceManagementConfig _devMgntConfig;
    private readonly IDeviceSettingsCache _deviceSettingsCache;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly HostingConfig _hostingConfig;
    private readonly IMapper _mapper;
    private readonly IDeviceTypeService _deviceTypeService;

    /// <summary>
    /// Group-type mappers that MapSettingsGroups and MapSettingsGroupsFromUi apply in list order.
    /// Each mapper's IsRelevant decides whether it applies to a given firmware, device type and
    /// direction. Adding a mapper here therefore changes both the tree sent to the UI and the group
    /// types that come back from it.
    /// </summary>
    private readonly List<IDeviceSettingsGroupMapping> _mappings = new()
    {
        new LectureCaputereMapper4CCP()
    };

    public DeviceSettingsService(ILogger<DeviceSettingsService> logger,
        IDeviceService deviceService,
        RallaRenCommunicator.RallaRen.Commands cmds,
        ICryptoService cryptoService,
        IOptionsSnapshot<SettingsManagementConfig> settingsMgmtConfig,
        IOptions<DeviceManagementConfig> devMgntConfig,
        IOptionsSnapshot<HostingConfig> hostingConfigSnapshot,
        IDeviceSettingsCache deviceSettingsCache,
        IServiceScopeFactory scopeFactory,
        IMapper mapper,
        IDeviceTypeService deviceTypeService) : base(logger)
    {
        _deviceService = deviceService;
        _cmds = cmds;
        _cryptoService = cryptoService;
        // Option values are read once, at construction, so this instance keeps the configuration
        // that was current when it was created.
        _settingsMgmtConfig = settingsMgmtConfig.Value;
        _devMgntConfig = devMgntConfig.Value;
        _hostingConfig = hostingConfigSnapshot.Value;
        _deviceSettingsCache = deviceSettingsCache;
        _scopeFactory = scopeFactory;
        _deviceTypeService = deviceTypeService;
        _mapper = mapper;
    }

    /// <summary>
    /// Produces a descriptive archive that contains only the values of the chosen groups. It
    /// downloads and parses the device archive, then removes every value whose parent group name is
    /// not in selectedSettings, plus every value whose definition is flagged Ignore, even when its
    /// group was chosen.
    /// </summary>
    internal async Task<SettingsArchive> GetTemplateSettingsArchive(Device dev, string[] selectedSettings)
    {
        var archive = await DownloadDescriptiveSettings(dev, true);
        ParseDesciptiveSettings(archive);

        // Get all settings that should be ignored.
        var selectedSettingsToIgnore = archive.Values.Where(x => selectedSettings.Contains(x.Definition.Parent.Name));
        var nonSelectedSettings = archive.Values.Except(selectedSettingsToIgnore);
        // ToList materialises the removal set before the loop. The Except and Union queries read
        // archive.Values lazily, and RemoveSetting changes that collection while the loop runs.
        nonSelectedSettings = nonSelectedSettings.Union(archive.Values.Where(x => x.Definition.Ignore)).ToList();

        foreach (var ignoredSetting in nonSelectedSettings)
        {
            archive.RemoveSetting(ignoredSetting);
        }

        return archive;
    }

    /// <summary>
    /// Sorts the tree by Sorting, depth first. Children are sorted before their parent's list is
    /// reordered. A group whose ChildGroups is null is left as it is, and so are its descendants.
    /// </summary>
    private static void SortRecursive(DeviceSettingsGroup group)
    {
        if (group.ChildGroups != null)
        {
            foreach (var child in group.ChildGroups)
            {
                SortRecursive(child);
            }

            group.ChildGroups = group.ChildGroups.OrderBy(x => x.Sorting).ToList();
        }
    }

    /// <summary>
    /// Decides whether a setting is dropped for a device type. RemoveWhen attributes are evaluated
    /// with a default of false, so a setting without any RemoveWhen attribute is not removed on
    /// that basis. Only when those conditions do not fire is the RemoveWhenDeviceType list
    /// consulted.
    /// </summary>
    public bool IsSetting2Remove(string deviceType, List<DeviceSettingValue> settings,
        DeviceSettingType settingType)
    {
        var remove = IsConditionTrue<RemoveWhenAttribute>(settings, settingType, false);

        if (!remove)
        {
            var removeAttributes = settingType.GetAttributes<RemoveWhenDeviceTypeAttribute>();
            if (removeAttributes is {Length: > 0})
            {
                // Only the first RemoveWhenDeviceType attribute counts. The setting is removed
                // when its DeviceTypes contains the given string exactly, using a case-sensitive
                // Equals.
                var attribute = removeAttributes.FirstOrDefault();
                remove = attribute.DeviceTypes.Any(x => x.Equals(deviceType));
            }
        }
        return remove;
    }

    /// <summary>
    /// Returns false as soon as the IncludeWhen conditions fail. Otherwise, if
    /// IncludeWhenDeviceType attributes exist, every one of them must pass. With none, the
    /// IncludeWhen result of true is returned.
    /// </summary>
    public bool IsSettingRequired(string deviceType, List<DeviceSettingValue> settings, DeviceSettingType settingType)
    {
        var includeAttributes = settingType.GetAttributes<IncludeWhenDeviceTypeAttribute>();
        var initial = IsConditionTrue<IncludeWhenAttribute>(settings, settingType);
        if (!initial)
        {
            return false;
        }

        if (includeAttributes is {Length: > 0})
        {
            // The inner predicate does not look at s. Each attribute passes when its DeviceTypes
            // contains deviceType and settings has at least one element. For example, attributes
            // [A,B] and [C] with deviceType "A" return false, because the second attribute does
            // not list "A".
            return includeAttributes.All(attr => settings.FirstOrDefault(s =>
                attr.DeviceTypes.Any(type => type.Equals(deviceType))) != null);
        }

        return initial;
    }

    /// <summary>
    /// Evaluates the When-attributes of type T on a setting type against the current values.
    /// AND-attributes (OrConjunction false) must all hold, and if any of them fails the result is
    /// false at once. After that, if OR-attributes exist, at least one must hold, and that decides
    /// the result. With no attributes at all, initial is returned unchanged.
    /// </summary>
    private static bool IsConditionTrue<T>(List<DeviceSettingValue> settings, DeviceSettingType settingType,
        bool initial = true) where T : Attribute, IWhenAttribute
    {
        var include = initial;

        var when = settingType.GetAttributes<T>();
        var orAttributes = when?.Where(x => x.OrConjunction);
        var andAttributes = when?.Where(x => !x.OrConjunction);

        if (andAttributes != null && andAttributes.Any())
        {
            // Example: AND-attributes [x, y] where x holds and y does not give false, and the
            // OR-attributes are never checked. If both hold and OR-attributes [z] exist, the
            // result is z's outcome.
            include = andAttributes.All(GetIncludeWhenAttributesExpression(settings));
            if (!include)
            {
                return include;
            }
        }

        if (orAttributes != null && orAttributes.Any())
        {
            include = orAttributes.Any(GetIncludeWhenAttributesExpression(settings));
        }

        return include;
    }

    /// <summary>
    /// Builds the predicate used for each When-attribute. It looks up the first current value whose
    /// setting Type equals the attribute's ReferenceType, then tests it for equality or inequality
    /// with ReferenceValue. Values are compared as strings with ==, so "1" and "01" count as
    /// different.
    /// </summary>
    private static Func<IWhenAttribute, bool> GetIncludeWhenAttributesExpression(
        List<DeviceSettingValue> settings)
    {
        return attr =>
        {
            var hit = false;
            var setting = settings.FirstOrDefault(s => s.Setting.Type == attr.ReferenceType);

            if (attr.IsEqual)
            {
                // When no setting matches, setting?.Value is null, so an equality attribute passes
                // only if its ReferenceValue is also null.
                if (attr.ReferenceValue == setting?.Value)
                {
                    // setting check passed, include!
                    return true;
                }
            }

            // A negated attribute passes both when the referenced setting is absent and when its
            // value differs. It fails only when the setting exists with exactly the reference
            // value.
            if (!attr.IsEqual)
            {
                if (setting == null)
                {
                    // no matching setting was found, include!
                    return true;
                }

                if (attr.ReferenceValue != setting.Value)
                {
                    // actual setting value not matching given negative reference, include!
                    return true;
                }
            }

            return hit;
        };
    }

    /// <summary>
    /// Builds a template from a device's current settings, restricted to the given group types.
    /// Packs from non-CB devices are returned whole. CB packs are filtered by group, by IncludeWhen
    /// rules, by RemoveWhen and firmware support, and by the custom command panels. Required files
    /// are then copied from the source pack, and null is returned if any of them is missing.
    /// </summary>
    public async Task<DeviceSettingsPack?> GetTemplateSettingsPack(string deviceId, DeviceSettingsGroupType[] types)
    {
        var dev = GetDevice(deviceId);

        var sw = Stopwatch.StartNew();

        var sourceDeviceSettingsPack = await DownloadSettings(deviceId, true);

        // The CST debug lines log elapsed milliseconds for each phase. The stopwatch is restarted
        // between phases, so each figure covers only its own step.
        _logger.LogDebug($"CST: {sw.ElapsedMilliseconds}ms by Processor");

        if (sourceDeviceSettingsPack == null)
        {
            return null;
        }

        // Non-CB devices skip group filtering entirely, so the types argument has no effect for
        // them.
        if (!dev.IsCB)
        {
            return sourceDeviceSettingsPack;
        }

        sw.Restart();

        // The caller's types array is rewritten in place from UI group types to device group
        // types. It must happen before the cache lookup below and before types.Contains in the
        // command loop, so that both see the device-side types.
        MapSettingsGroupsFromUi(dev.FWVersion, dev.DeviceType.Key, types);

        // important: some settings in different groups with the same key exists. So do not check for setting.key only
        var selectedSettingKeys = _deviceSettingsCache.GetDeviceSettings(types)
            .Select(e => e.Key).ToHashSet();

        // Matching uses setting keys from the cache for the chosen groups. IsSettingRequired is
        // evaluated against the full downloaded list, not the filtered one, so conditions can
        // refer to settings outside the chosen groups.
        var selectedSettings = sourceDeviceSettingsPack.Settings?
            .Where(s => selectedSettingKeys.Contains(s.Setting.Key) &&
                        IsSettingRequired(dev.DeviceType.Type, sourceDeviceSettingsPack.Settings,
                            s.Setting.Type))
            .ToList();

        // RemoveUselessSettings runs before the firmware filter, so its RemoveWhen conditions
        // still see values that the firmware filter would drop afterwards.
        RemoveUselessSettings(selectedSettings!, dev);
        RemoveUnsupportedSettings(selectedSettings!, dev);

        // Workaround: remove unselected custom commands from download
        for (int i = 1; i < 5; i++)
        {
            // For i = 3 the key becomes "customCommandButtons__button3__commandIndex", because the
            // template contains a single "1". Enum.Parse throws if DeviceSettingType has no member
            // with that name, so all four buttons must exist in the enum.
            var checkKey = "customCommandButtons__button1__commandIndex".Replace("1", $"{i}");
            var checkSettingType = (DeviceSettingType)Enum.Parse(typeof(DeviceSettingType), checkKey);
            var commandSetting = selectedSettings.FirstOrDefault(s => s.Setting.Type.Equals(checkSettingType));
            
            if (commandSetting != null)
            {
                var removeBecauseUnselected = true;
                // Replacing "1" with an empty string yields the prefix
                // "PeripheralControl_Command", to which the 1-based panel number is appended
                // below.
                var checkPeripheral = "PeripheralControl_Command1".Replace("1", "");

                // Command index starts with 0 => +1 to get actual "panel"
                var commandIndex = Convert.ToInt32(commandSetting.Value);
                // Example: commandIndex 2 maps to group PeripheralControl_Command3. The button's
                // settings survive only if that group is among the selected types. A negative
                // index leaves removeBecauseUnselected true, so that button's settings are
                // removed.
                if (commandIndex >= 0)
                {
                    var panelSettingsGroupType =
                        (DeviceSettingsGroupType) Enum.Parse(typeof(DeviceSettingsGroupType), checkPeripheral + (commandIndex + 1));

                    if (types.Contains(panelSettingsGroupType))
                    {
                        removeBecauseUnselected = false;
                    }
                }

                if (removeBecauseUnselected == true)
                {
                    // Removes every setting of button i by name prefix, not only its commandIndex
                    // entry.
                    selectedSettings.RemoveAll(s => 
                        s.Setting.Type.ToString().StartsWith($"customCommandButtons__button{i}"));
                }
            }
        }
        
        

        var onlySelectedSettingsPack =
            new DeviceSettingsPack(true) {Settings = selectedSettings};


        // A missing required file, such as a background image or a referenced certificate, makes
        // the whole template request return null instead of a partial pack.
        if (!AddRequiredFilesToTemplate(sourceDeviceSettingsPack, onlySelectedSettingsPack))
        {
            return null;
        }

        _logger.LogDebug($"CST: {sw.ElapsedMilliseconds}ms by DeviceService for cleanup");
        return onlySelectedSettingsPack;
    }

    private void RemoveUnsupportedSettings(List<DeviceSettingValue> selectedSettings, Device dev)
    {
        selectedSettings.RemoveAll(x =>
            !x.Setting.IsSupported(dev.FWVersion));
    }

    public void RemoveUselessSettings(List<DeviceSettingValue> selectedSettings, Device device)
    {
        // The predicate is handed a snapshot copy of the list, so every RemoveWhen condition is
        // judged against the values present before this removal pass began, whatever RemoveAll has
        // already taken out.
        selectedSettings.RemoveAll(x =>
            IsSetting2Remove(device.DeviceType.Key,
                selectedSettings.ToList(), x.Setting.Type));



        // Delete OPS Slot Number if not applicable to full control device type
        var localeopsslotSetting = selectedSettings.FirstOrDefault(x => x.Setting.Type == DeviceSettingType.freestyleConnect__localeopsslot);
        // Applies to CB devices whose type key is neither "CB1" nor "CBC". When
        // freestyleConnect__localeopsslot is "2", the ipcLocale__opsslot setting is removed. If
        // localeopsslot is absent, the null-conditional comparison is false and nothing is
        // removed.
        if (device.IsCB && device.DeviceType.Key != "CB1" && device.DeviceType.Key != "CBC")
        {
            if (localeopsslotSetting?.Value == "2")
            {
                selectedSettings.RemoveAll(x => x.Setting.Type == DeviceSettingType.ipcLocale__opsslot);
            }
        }
    }

    /// <summary>
    /// Copies into destination the files from source that its settings refer to: a background image
    /// for "custom" or "template" mode, certificate files named by the caFileName settings,
    /// lecture-capture certificates when hasCertificate is "1", and a custom meeting wallpaper.
    /// Every rule is checked even after one fails, so all missing files are logged. The method
    /// returns false if any of them could not be found.
    /// </summary>
    private bool AddRequiredFilesToTemplate(DeviceSettingsPack source, DeviceSettingsPack destination)
    {
        var result = true;

        // Background Image
        var background =
            destination.Settings.Find(entry =>
                 entry.Setting.Type == DeviceSettingType.background__backgroundMode);
        if (background != null)
        {
            if (background.Value.Equals("custom") || background.Value.Equals("template"))
            {
                if (!TryAddRequiredFile(source, destination, DeviceSettingsPack.PATH_TO_BACKGROUND))
                {
                    result = false;
                }
            }
        }

        // Certificates
        var cert =
            destination.Settings.Find(entry =>
                entry.Setting.Type == DeviceSettingType.device_network__ssl__caFileName);
        // "cert.pem" is treated as the built-in name and needs no file. Any other name is looked
        // up under the matching subfolder, for example PATH_TO_CERTIFICATES + "lan/" + "my.pem".
        if (cert != null && !"cert.pem".Equals(cert.Value))
        {
            if (!TryAddRequiredFile(source, destination,
                    DeviceSettingsPack.PATH_TO_CERTIFICATES + "lan/" + cert.Value))
            {
                result = false;
            }
        }

        cert = destination.Settings.Find(entry =>
            entry.Setting.Type == DeviceSettingType.device_networkLan2__ssl__caFileName);
        if (cert != null && !"cert.pem".Equals(cert.Value))
        {
            if (!TryAddRequiredFile(source, destination,
                    DeviceSettingsPack.PATH_TO_CERTIFICATES + "lan2/" + cert.Value))
            {
                result = false;
            }
        }

        cert = destination.Settings.Find(entry =>
            entry.Setting.Type == DeviceSettingType.device_networkWlan__ssl__caFileName);
        if (cert != null && !"cert.pem".Equals(cert.Value))
        {
            if (!TryAddRequiredFile(source, destination,
                    DeviceSettingsPack.PATH_TO_CERTIFICATES + "wlan/" + cert.Value))
            {
                result = false;
            }
        }

        cert = destination.Settings.Find(entry =>
            entry.Setting.Type == DeviceSettingType.user_login__ldapCaFileName);
        if (cert != null && !"cert.pem".Equals(cert.Value))
        {
            if (!TryAddRequiredFile(source, destination,
                    DeviceSettingsPack.PATH_TO_CERTIFICATES + "ldap/" + cert.Value))
            {
                result = false;
            }
        }

        // Lecture Capture
        var captureSetting = destination.Settings.Find(entry =>
            entry.Setting.Type == DeviceSettingType.lecture_capture__panopto__hasCertificate);
        // These comparisons call Equals on Value, so a setting that exists with a null Value
        // throws here instead of being skipped.
        if (captureSetting != null && captureSetting.Value.Equals("1"))
        {
            if (!TryAddRequiredFile(source, destination,
                    DeviceSettingsPack.PATH_TO_CERTIFICATES + "lcs/panopto.pem"))
            {
                result = false;
            }
        }

        captureSetting = destination.Settings.Find(entry =>
            entry.Setting.Type == DeviceSettingType.lecture_capture__opencast__hasCertificate);
        if (captureSetting != null && captureSetting.Value.Equals("1"))
        {
            if (!TryAddRequiredFile(source, destination,
                    DeviceSettingsPack.PATH_TO_CERTIFICATES + "lcs/opencast.pem"))
            {
                result = false;
            }
        }

        // V-Meeting
        var vmeetingSetting = destination.Settings.Find(entry =>
            entry.Setting.Type == DeviceSettingType.vmeeting__wallpaperMode);
        if (vmeetingSetting != null && vmeetingSetting.Value.Equals("custom"))
        {
            if (!TryAddRequiredFile(source, destination,
                    DeviceSettingsPack.PATH_TO_V_MEETING_WALLPAPER))
            {
                result = false;
            }
        }

        // Add offline screensaver images/video from source
        var emergencyDisplayMode = destination.Settings.Find(entry =>
            entry.Setting.Type == DeviceSettingType.emergencyDisplay__displayMode);
        // Offline screensaver files are recognised by their "data/offline-screensaver" path
        // prefix. They are copied only when the destination contains the
        // emergencyDisplay__displayMode setting, whatever its value.
        var files = source.Files.Where(x => x.Name.StartsWith("data/offline-screensaver"));
        if (emergencyDisplayMode != null && files.Any())
        {
            foreach (var file in files)
            {
                // Any destination file with the same name is replaced by the source's, so the
                // source version wins. This differs from TryAddRequiredFile, which keeps an
                // existing destination entry.
                var indexRemove = destination.Files.FindIndex(df => df.Name.Equals(file.Name));
                if (indexRemove >= 0)
                {
                    destination.Files.RemoveAt(indexRemove);
                }

                destination.Files.Add(file);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns true at once if destination already holds a file with this exact name, which leaves
    /// an existing copy untouched. Otherwise it adds the source's file entry object itself, and
    /// returns false with an error log when the source lacks the file.
    /// </summary>
    private bool TryAddRequiredFile(DeviceSettingsPack source, DeviceSettingsPack destination,
        string srcPath)
    {
        // alreadyContained in template?
        if (destination.Files.Any(x => x.Name.Equals(srcPath)))
        {
            return true;
        }

            var file = source.Files.Find(file => file.Name.Equals(srcPath));
            if (file != null)
            {
                destination.Files.Add(file);
                return true;
            }

            _logger.LogError($"TryAddRequiredFile({srcPath}): Could not find file in source");


        return false;
    }

    /// <summary>
    /// Fetches the raw settings backup of a PF1 device and returns it unparsed. Other platforms are
    /// rejected with an ArgumentException, and a communication failure raises
    /// RallaRenCommunicationException. A copy is written to the local download directory when one
    /// is configured.
    /// </summary>
    public async Task<MemoryStream> DownloadPF1Settings(string deviceId)
    {
        var dev = GetDevice(deviceId);

        if (!dev.IsPF1)
        {
            throw new ArgumentException(
                $"DeviceType.Plattform other than <PF1> are currently not supported. Actual: <{dev.DeviceType.Type}>");
        }

        using var cts = new CancellationTokenSource(_devMgntConfig.CommunicationTimeout);
        var backupResult = await _cmds.GetVZSystemSettingsBackup(cts.Token, dev);
        if (backupResult.CommResult != CommResults.OK)
        {
            var msg = "Failed to get settings backup from device " + deviceId;
            _logger.LogError("DownloadPF1Settings: " + msg);
            throw new RallaRenCommunicationException(msg);
        }

        WriteLocalDebugData(deviceId, backupResult.Value, _settingsMgmtConfig.LocalDownloadedDirectory, false);
        return new MemoryStream(backupResult.Value);
    }

    /// <summary>
    ///     Downloads an archive from a given device and extracts the settings from it by looking up used settings definitions
    /// </summary>
    /// <param name="deviceId">device to request settings from</param>
    /// <param name="discardUnknown">
    ///     true to disregard all settings not found in the device table, false to add settings from
    ///     archive not defined in the device table
    /// </param>
    /// <returns>Device info as well as a list of all used settings</returns>
    /// <exception cref="UnknownDeviceException">if platform/hardwaretype combination do not exist</exception>
    /// <exception cref="RallaRenCommunicationException">on tcp errors, unmatching version strings, etc.</exception>
    public virtual async Task<DeviceSettingsPack?> DownloadSettings(string deviceId, bool discardUnknown)
    {
        // An unknown id throws UnknownDeviceException here, before the try block, so that case is
        // not logged as a parse failure.
        var dev = GetDevice(deviceId);

        var functionName = "GetSettingsGroups(" + dev.Address + ")";
        try
        {
            var sw = Stopwatch.StartNew();
            var settings = await DownloadSettings(dev);
            _logger.LogDebug($"CST: {sw.ElapsedMilliseconds}ms by Download");

            // The downloaded bytes are still encrypted, so isAlreadyDecrypted is false and
            // ExtractTar decrypts them.
            var ret = ParseSettingsArchive(new MemoryStream(settings), false, discardUnknown, dev.DeviceTypeId,
                dev.FWVersion);

            sw.Restart();
            // First throws when the archive has no backend settings file. The catch below logs
            // that and rethrows, so such a device download fails as a whole.
            WriteLocalDebugData(dev.DeviceId, settings, _settingsMgmtConfig.LocalDownloadedDirectory,
                true,
                ret.Files.First(x => x.Name == DeviceSettingsPack.PATH_TO_BACKEND_SETTINGS).Content);
            _logger.LogDebug($"CST: {sw.ElapsedMilliseconds}ms by WriteLocalDebugData");
            sw.Stop();

            return ret;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                functionName + ": Failed to parse settings files");
            throw;
        }
    }

    /// <summary>
    /// Protected and virtual, so derived classes can replace the device round trip while keeping
    /// the parsing paths that call it. A non-OK result is logged and thrown, never returned.
    /// </summary>
    protected virtual async Task<byte[]> DownloadSettings(Device dev)
    {
        using var cts = new CancellationTokenSource(_devMgntConfig.CommunicationTimeout);
        var backupResult = await _cmds.GetSystemSettingsBackup(cts.Token, dev);
        if (backupResult.CommResult != CommResults.OK)
        {
            var msg = "Failed to get settings backup from device " + dev.DeviceId;
            _logger.LogError("GetSettingsGroups: " + msg);
            throw new RallaRenCommunicationException(msg);
        }

        return backupResult.Value;
    }

    /// <summary>
    /// Downloads an archive from a given device and extracts the settings from it by looking up used settings definitions
    /// </summary>
    /// <param name="dev">device to request settings from</param>
    /// <param name="discardUnknown">
    ///     true to disregard all settings not found in the device table, false to add settings from
    ///     archive not defined in the device table
    /// </param>
    /// <returns>Device info as well as the raw settings archive</returns>
    /// <exception cref="UnknownDeviceException">if platform/hardwaretype combination do not exist</exception>
    /// <exception cref="RallaRenCommunicationException">on tcp errors, unmatching version strings, etc.</exception>
    public virtual async Task<SettingsArchive> DownloadDescriptiveSettings(Device dev, bool discardUnknown)
    {
        var functionName = "GetSettingsGroups(" + dev.Address + ")";
        try
        {
            var settings = await DownloadSettings(dev);
            // The debug copy is written under dev.Key, whereas the string-id overload writes it
            // under dev.DeviceId.
            WriteLocalDebugData(dev.Key, settings, _settingsMgmtConfig.LocalDownloadedDirectory, true);
            using var cipherStream = new MemoryStream(settings);
            return ExtractDescriptiveSettingsArchive(cipherStream);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                functionName + ": Failed to parse settings files");
            throw;
        }
    }

    /// <summary>
    ///     Writes the given data to a file, if LocalSettingsDirectory is configured
    /// </summary>
    private void WriteLocalDebugData(string deviceId, byte[] settingsData, string folder,
        bool canDecrypt, byte[] backendSettings = null)
    {
        // Does nothing when folder is null or empty, which is how writing debug copies is switched
        // off. Otherwise the folder is created if needed and the raw bytes are written to a file
        // named "yyMMddHHmmss_<deviceId>.enc", using the local time.
        if (string.IsNullOrEmpty(folder))
        {
            return;
        }

        var filename = Path.Combine(folder,
            DateTime.Now.ToString("yyMMddHHmmss") + "_" + deviceId + ".enc");
        Directory.CreateDirectory(folder);

        using var fs = File.OpenWrite(filename);
        fs.Write(settingsData);
    }

    /// <summary>
    ///     Uploads the PF1 settings back to the device
    /// </summary>
    /// <param name="deviceId">Target device to upload to</param>
    /// <param name="settingsBytes">the settings archive to upload</param>
    /// <returns>true if everything worked fine, false on error, exceptions otherwise</returns>
    public async Task<bool> UploadPf1Settings(string deviceId, byte[] settingsBytes)
    {
        // The upload bytes are written to the debug directory before the device lookup, so a copy
        // exists even when the id turns out to be unknown.
        WriteLocalDebugData(deviceId, settingsBytes, _settingsMgmtConfig.LocalUploadedDirectory, false);

        // get Device to upload
        var dev = GetDevice(deviceId);

        using var cts = new CancellationTokenSource(_devMgntConfig.CommunicationTimeout);
        // Failure is reported by returning false, not by an exception. Only an unknown device id
        // throws, from GetDevice.
        var backupResult = await _cmds.RestoreVZSystemSettings(cts.Token, dev, settingsBytes);
        if (backupResult != CommResults.OK)
        {
            _logger.LogError($"{nameof(UploadPf1Settings)}: Failed to upload settings data to device {deviceId}: <{backupResult}>");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Creates an encrypted settings archive from the given <see cref="DeviceSettingsPack"/> and uploads it to the device
    /// </summary>
    /// <param name="deviceId">Target device to upload to</param>
    /// <param name="settings">Settings, containing files and key/value pairs</param>
    /// <param name="restoreAction">restore mode to be used by the device</param>
    /// <returns>true if everything worked fine, false on error, exceptions otherwise</returns>
    public async Task<bool> UploadSettings(string deviceId, DeviceSettingsPack settings, CBSystemRestoreAction restoreAction)
    {
        try
        {
            // Builds the encrypted tar before looking up the device, so an invalid pack fails
            // before any device access. Exceptions are logged with the device id and rethrown.
            var archive = CreateSettingsTar(settings).ToArray();

            var dev = GetDevice(deviceId);
            return await UploadSettings(dev, archive, restoreAction);
        }
        catch (Exception ex)
        {
            _logger.LogError("UploadSettings(" + deviceId + ")");
            throw;
        }
    }

    /// <summary>
    ///     Uploads the settings back to the device
    /// </summary>
    /// <param name="settings2upload">the settings archive to upload</param>
    /// <returns>true if everything worked fine, false on error, exceptions otherwise</returns>
    public async Task<bool> UploadSettings(Device dev, byte[] settings2upload, CBSystemRestoreAction restoreAction)
    {
        // The debug copy holds the archive as it was before any rollback address is appended.
        WriteLocalDebugData(dev.Key, settings2upload, _settingsMgmtConfig.LocalUploadedDirectory, true);

        // Pass our listening IP address and port to the downloading device
        if (restoreAction == CBSystemRestoreAction.RestoreWithRollback)
        {
            // For a rollback restore, this service's address and port are appended after the
            // archive bytes, so the device receives archive followed by address and port in one
            // payload. Other restore actions send the archive unchanged.
            var settings = settings2upload.ToList();
            settings.AddRange(GetIpAndPort(dev));
            settings2upload = settings.ToArray();
        }

        using var cts = new CancellationTokenSource(_devMgntConfig.CommunicationTimeout);
        var backupResult = await _cmds.RestoreSystemSettings(cts.Token, dev, settings2upload, restoreAction);
        if (backupResult != CommResults.OK)
        {
            _logger.LogError("UploadSettings: Failed to upload settings data to device " + dev.Key);
            return false;
        }

        return true;
    }

    private IEnumerable<byte> GetIpAndPort(Device dev)
    {
        var portBigEndian = new byte[2];
        var port = _hostingConfig.CurrentPort;
        // The cast to short keeps the low 16 bits, so ports above 32767 still produce the right
        // bytes. For example, 50000 is written as C3 50.
        BinaryPrimitives.TryWriteInt16BigEndian(portBigEndian, (short) port);

        // Local IP address across all network cards/hardware ports
        var ipAddress = new IPAddress(new byte[] {0, 0, 0, 0});
        if (!string.IsNullOrEmpty(dev.Address))
        {
            ipAddress = NetworkHelper.GetUsedIPAddress(dev.Address);
        }

        var address = new List<byte>();
        address.AddRange(ipAddress.GetAddressBytes());
        address.AddRange(portBigEndian);

        _logger.LogDebug(
            $"<{dev.DeviceType.Key}/{dev.FWVersion}> Device <{dev?.SerialNumber}/{dev.Address}>. UploadSettings with Rollback-Action, using our IP <{ipAddress}:{port}>");
        return address;
    }

    /// <summary>
    /// Downloads the device's descriptive archive and returns its root group renamed to "All", with
    /// unused groups removed and English labels applied.
    /// </summary>
    public async Task<SettingsGroup> GetDescriptiveSettingsGroups(Device device)
    {
        var groups = await this.GetSettingsGroupsDescriptive(device);
        groups.Name = "All";
        return groups;
    }

    public async Task<DeviceSettingsGroup> GetSettingsGroups(Device device)
    {
        try
        {
            // VZ1 devices get an empty group without any device communication.
            if (device.IsVZ1)
            {
                return new();
            }

            var functionName = "GetSettingsGroups(" + device.Address + ")";
            using var cts = new CancellationTokenSource(_devMgntConfig.CommunicationTimeout);
            // Installed feature packs are read first. They decide, in FilterDeviceSettingsGroup,
            // which groups this device may show.
            var rs = await _cmds.GetCBFeaturePacks(cts.Token, device);
            if (rs.CommResult != CommResults.OK)
            {
                var msg = functionName + " Failed to get installed feature packs from device " +
                          device.Key;
                _logger.LogError("GetSettingsGroups: " + msg);
                throw new RallaRenCommunicationException(msg);
            }

            // discardUnknown is true, so settings missing from the settings cache do not take part
            // in group filtering.
            var settings = await DownloadSettings(device.Key, true);
            if (settings == null)
            {
                var msg = functionName + " Failed to get settings from device " + device.Key;
                _logger.LogError("GetSettingsGroups: " + msg);
                throw new RallaRenCommunicationException(msg);
            }

            return this.GetSettingsGroups(device.FWVersion, device.DeviceType.Type, rs.Value, settings, device.Model);
        }
        catch (Exception ex)
        {
            _logger.LogError("GetSettingsGroups(" + device.Key + ")");
            throw;
        }
    }

    public void SetExpanded(DeviceSettingsGroupDto root, int deviceTypeId)
    {
        SetExpanded(root, _deviceTypeService.Get(deviceTypeId));
    }

    /// <summary>
    /// Always expands the root. Its direct children are expanded too unless the device type's
    /// RallaRenVersion is IPC. For PF1 the root is also marked Selected.
    /// </summary>
    public void SetExpanded(DeviceSettingsGroupDto root, DeviceType deviceType)
    {
        root.Expanded = true;
        if (deviceType.RallaRenVersion != RallaRenVersion.IPC)
        {
            foreach (var child in root.ChildGroups)
            {
                child.Expanded = true;
            }
        }

        if (deviceType.Platform == HardwarePlatform.PF1)
        {
            // preselect everything
            root.Selected = true;
        }
    }

    /// <summary>
    /// Builds the group tree for a stored template, with Selected set on the groups it contains.
    /// PF1 templates get an empty group. Descriptive archives take groups from their own metadata.
    /// Other archives are parsed against the settings cache and matched to the cached tree by group
    /// id.
    /// </summary>
    public DeviceSettingsGroupDto GetSettingsGroupsFromTemplate(DeviceSettingsWrapper templateWrapper)
    {
        var deviceType = _deviceTypeService.Get(templateWrapper.Template.DeviceTypeId);
        if (deviceType.IsPF1)
        {
            var temp =  _mapper.Map<DeviceSettingsGroupDto>(new DeviceSettingsGroup());
            SetExpanded(temp, deviceType);
            return temp;
        }

        var cipherStream = new MemoryStream(templateWrapper.Content);
        var extractedTar = ExtractTar(cipherStream);

        // IsDescriptive is set by ExtractedTar, not by this method.
        if (extractedTar.IsDescriptive)
        {
            var archive = GetSettingsArchiveFromTar(extractedTar);
            ParseDesciptiveSettings(archive);
            // Each value marks its parent group Selected before the tree is built, so the DTO
            // shows exactly the groups the template holds values for.
            archive.Values.ForEach(x => x.Definition.Parent.Selected = true);
            var groups = GetSettingsGroups(archive);
            var dto = _mapper.Map<DeviceSettingsGroupDto>(groups);
            SetExpanded(dto, templateWrapper.Template.DeviceTypeId);
            return dto;
        }
        else
        {
            // Parsed with discardUnknown true, because only settings known to the cache have a
            // Group to mark.
            var archive = GetDeviceSettingsPackFromTar(true, extractedTar, templateWrapper.Template.DeviceTypeId,
                templateWrapper.Template.FWVersion);
            archive.IsTemplate = true;

            // Records one group per GroupId as the reference for the selection state applied to
            // the cached tree below.
            var packsGroups = new Dictionary<int, DeviceSettingsGroup>();
            archive.Settings!.ForEach(s =>
            {
                s.Setting.Group.Selected = true;
                if (!packsGroups.ContainsKey(s.Setting.GroupId))
                {
                    packsGroups.Add(s.Setting.GroupId, s.Setting.Group);
                }
            });

            // Filtering uses FullFeaturedPack and no model. Because the pack is flagged
            // IsTemplate, FilterDeviceSettingsGroup also skips the device-type and feature-pack
            // checks.
            var groups = GetSettingsGroups(templateWrapper.Template.FWVersion,
                _deviceTypeService.Get(templateWrapper.Template.DeviceTypeId).Key, CBFeaturePack.FullFeaturedPack,
                archive, null);
            // Every group in the filtered tree is set Selected only when the template held a
            // setting of that group id. All other groups are explicitly deselected.
            groups.DeepTraverse(g =>
            {
                g.Selected =
                    packsGroups.ContainsKey(g.Id) ? packsGroups[g.Id].Selected : false;
                return false;
            });

            var dto = _mapper.Map<DeviceSettingsGroupDto>(groups);
            SetExpanded(dto, templateWrapper.Template.DeviceTypeId);
            return dto;
        }
    }

    /// <summary>
    /// Decrypts the stream with the customer key unless mustDecrypt is false, then reads every
    /// non-directory entry into memory under its entry key. Any failure, whether in decryption or
    /// in archive reading, is logged and rethrown as SettingsParseException with the inner
    /// exception attached.
    /// </summary>
    private ExtractedTar ExtractTar(MemoryStream cipherStream, bool mustDecrypt = true)
    {
        string filename = null;
        var ret = new ExtractedTar();
        try
        {
            var sw = Stopwatch.StartNew();
            var decrypted = mustDecrypt
                ? _cryptoService.DecryptSettings(cipherStream.ToArray(),
                    EncryptionTarget.Customer)
                : cipherStream;
            _logger.LogDebug($"CST: {sw.ElapsedMilliseconds}ms by Decrypt");


            sw.Restart();
            // Rewinds the stream before reading. Without this, a stream passed through undecrypted
            // (as Import does after CopyTo) would be read from its end and yield no entries.
            decrypted.Position = 0;
            var options = new ReaderOptions
            {
                LookForHeader = true
            };

            // ReaderFactory detects the archive format. LookForHeader lets it search for the
            // archive header instead of requiring the header at the very start of the stream.
            var reader = ReaderFactory.OpenReader(decrypted, options);

            while (reader.MoveToNextEntry())
            {
                if (reader.Entry.IsDirectory)
                {
                    continue;
                }

                var contentFile = new ExtractedTarContentFile();
                var contentStream = new MemoryStream();
                reader.WriteEntryTo(contentStream);
                var content = contentStream.ToArray();

                contentFile.Name = filename = reader.Entry.Key;
                contentFile.Content = content;

                ret.Files.Add(contentFile);
            }

            _logger.LogDebug($"CST: {sw.ElapsedMilliseconds}ms by Archive-Extract");
        }
        catch (Exception ex)
        {
            // filename holds the key of the last entry read successfully, or null if the failure
            // happened before the first entry.
            var msg = "Error when parsing " + filename;
            _logger.LogError(ex, msg);
            throw new SettingsParseException(msg, ex);
        }

        return ret;
    }

    /// <summary>
    /// Takes the full settings tree from the cache, sorts it by Sorting, removes the groups the
    /// device cannot show, and maps group types for the UI. The sort, filter and mapping all change
    /// the tree object the cache returned.
    /// </summary>
    private DeviceSettingsGroup GetSettingsGroups(string deviceFwVersion, string deviceType,
        CBFeaturePack installedFeaturePacks, DeviceSettingsPack sourceDeviceSettingsPack, string? model)
    {
        var x = _deviceTypeService.GetDeviceType(deviceType);
        var allDeviceSettingsGroups = _deviceSettingsCache.GetSettingsTree();
        SortRecursive(allDeviceSettingsGroups);

        this.FilterDeviceSettingsGroup(allDeviceSettingsGroups, deviceFwVersion, x,
            installedFeaturePacks, sourceDeviceSettingsPack, model);

        this.MapSettingsGroups(deviceFwVersion, deviceType, allDeviceSettingsGroups, MappingDirection.ToUI);

        return allDeviceSettingsGroups;
    }

    /// <summary>
    /// Applies every mapper relevant to this firmware, device type and direction to every group in
    /// the tree, logging each type that actually changes. Mappers run in list order, so a later
    /// mapper sees the types an earlier one produced.
    /// </summary>
    private void MapSettingsGroups(string deviceFwVersion, string deviceType, DeviceSettingsGroup allDeviceSettingsGroups, MappingDirection direction)
    {
        var relevantMappings = _mappings.Where(x =>
            x.IsRelevant(deviceFwVersion, deviceType, direction));

        foreach (var m in relevantMappings)
        {
            allDeviceSettingsGroups.DeepTraverse(x =>
            {
                var newType = m.Map(x.Type, direction);
                if (newType != x.Type)
                {
                    _logger.LogDebug(
                        $"<{deviceType}/{deviceFwVersion}>: Map <{direction}> SettingsGroup <{x.Type}> to <{newType}>");
                    x.Type = newType;
                }

                return false;
            });
        }
    }

    /// <summary>
    /// Rewrites the caller's array element by element, so the caller sees the mapped types after
    /// the call.
    /// </summary>
    private void MapSettingsGroupsFromUi(string deviceFwVersion, string deviceType,
        DeviceSettingsGroupType[] groups)
    {
        var relevantMappings = _mappings.Where(x =>
            x.IsRelevant(deviceFwVersion, deviceType, MappingDirection.FromUI));

        foreach (var m in relevantMappings)
        {
            for (int i = 0; i < groups.Length; i++)
            {
                groups[i] = m.Map(groups[i], MappingDirection.FromUI);
            }
        }
    }

    private async Task<SettingsGroup> GetSettingsGroupsDescriptive(Device dev)
    {
        var archive = await DownloadDescriptiveSettings(dev, false);
        return GetSettingsGroups(archive);
    }

    /// <summary>
    /// Removes unused groups and applies the English language file to the archive's metadata, which
    /// changes the archive itself. The returned root group is part of that metadata.
    /// </summary>
    private static SettingsGroup GetSettingsGroups(SettingsArchive archive)
    {
        archive.Metadata.RemoveUnusedGroups();
        archive.Metadata.ApplyLanguage(archive.GetLanguageFile("en"));
        return archive.Metadata.RootGroup;
    }

    /// <summary>
    /// Loads the device with all properties. An unknown id is logged and raised as
    /// UnknownDeviceException, so callers never receive null.
    /// </summary>
    private Device GetDevice(string deviceId)
    {
        var dev = _deviceService.Get(deviceId, DeviceReadOptions.AllProperties);
        if (dev == null)
        {
            var msg = "Could not find deviceId " + deviceId;
            _logger.LogError("GetSettingsGroups: " + msg);
            throw new UnknownDeviceException(msg);
        }

        return dev;
    }

    /// <summary>
    /// Returns true when the group should be removed from its parent, and processes children first
    /// so that a parent emptied by filtering is removed too. A group is kept only if it is
    /// non-empty, its settings appear in the pack, and it is supported for the device type,
    /// firmware, feature packs and model. Templates skip the last check.
    /// </summary>
    private bool FilterDeviceSettingsGroup(DeviceSettingsGroup group, string deviceFwVersion, DeviceType deviceType,
        CBFeaturePack installedFeaturePacks, DeviceSettingsPack deviceSettingsPack, string? model)
    {
        if ((group.ChildGroups != null) && (group.ChildGroups.Count > 0))
        {
            var childsToRemove = new List<DeviceSettingsGroup>();

            foreach (var child in group.ChildGroups)
            {
                var processed = FilterDeviceSettingsGroup(child, deviceFwVersion, deviceType,
                    installedFeaturePacks, deviceSettingsPack, model);
                if (processed)
                {
                    _logger.LogDebug(
                        $"<{deviceType.Key}/{deviceFwVersion}> Filter out <{child.Type}> for <{deviceType.Key}/{deviceFwVersion}>.");
                    childsToRemove.Add(child);
                }
            }

            // Removal happens in a second loop because ChildGroups cannot be changed while the
            // foreach above is enumerating it.
            foreach (var child in childsToRemove)
            {
                group.ChildGroups.Remove(child);
            }
        }

        // Settings count only if at least one of them is supported on this firmware. A group with
        // no remaining children and no such settings is removed.
        var hasSettings = group.Settings != null && group.Settings.Any(x => x.IsSupported(deviceFwVersion));
        if ((group.ChildGroups == null || !group.ChildGroups.Any()) && !hasSettings)
        {
            // no childs and no settings remaining, remove it
            return true;
        }

        if (hasSettings)
        {
            // A group with supported settings is removed when the downloaded pack contains no
            // settings of its type, which keeps only groups the device actually reported.
            if (!deviceSettingsPack.GetContainedGroups().Contains(group.Type))
            {
                return true;
            }
        }

        if (deviceSettingsPack.IsTemplate)
        {
            return false;
        }

        // Both conditions must hold. HasFlag is true when every flag in RequiredFeaturePacks is
        // installed, so a group that requires no packs (0) passes that part.
        if (group.IsSupported(deviceType.Id, deviceFwVersion, installedFeaturePacks, model) &&
            installedFeaturePacks.HasFlag(group.RequiredFeaturePacks))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    ///     Recursively Merges two DeviceSettingsGroups and their referenced settings together.
    ///     Only values from general and sipacket sources are recursively merged. UI-Settings and
    ///     Settings of Unkown Source will be treated as done in template:
    ///     Everything which was in the target DeviceSettingsGroup-List will be used, and everything
    ///     else will be taken from source
    /// </summary>
    /// <param name="sourceTemplate">The source with the most recent state</param>
    /// <param name="target">the device-settings containing settings not present in the template</param>
    /// <returns></returns>
    public DeviceSettingsPack MergeSettings(DeviceSettingsPack sourceTemplate, DeviceSettingsPack target)
    {
        // Copies each template value into target. Keys are matched case-insensitively within the
        // same source, so "Volume" in general and "volume" in general are the same entry, while
        // the same key under sipacket is a different one. Unmatched template entries are appended.
        // Target entries absent from the template keep their values.
        sourceTemplate.Settings.ForEach(sourceSetting =>
        {
            var targetSetting = target.Settings.FirstOrDefault(targetSetting =>
                (string.Compare(targetSetting.Setting.Key, sourceSetting.Setting.Key, true) == 0) &&
                (targetSetting.Setting.Source == sourceSetting.Setting.Source));
            if (targetSetting == null)
            {
                target.Settings.Add(sourceSetting);
            }
            else
            {
                targetSetting.Value = sourceSetting.Value;
            }
        });

        // Snapshots target's files before RemoveDynamicFiles runs. Required files are then added
        // from the template first and from the snapshot second. TryAddRequiredFile skips names
        // already present, so the template's copy wins whenever both have a file.
        var newTargetEmpty = new DeviceSettingsPack(false);
        newTargetEmpty.Files.AddRange(target.Files.ToList());
        target.RemoveDynamicFiles();
        this.AddRequiredFilesToTemplate(sourceTemplate, target);
        this.AddRequiredFilesToTemplate(newTargetEmpty, target);

        return target;
    }

    /// <summary>
    /// Merges a descriptive template into the device's current archive and uploads the result. The
    /// device's metadata, without values, is used to parse the template, so both sides are read
    /// with the same definitions. Any exception is logged together with the current step and turns
    /// into a false result.
    /// </summary>
    public async Task<bool> ApplySettingsArchive(Device device, SettingsArchive extractedTemplate)
    {
        var step = "downloading";
        try
        {
            var archive = await DownloadDescriptiveSettings(device, false);
            // The template is given the device's metadata before it is parsed, so its values bind
            // to the device's definitions, including for firmware that differs from the
            // template's.
            extractedTemplate.Metadata = archive.Metadata.CloneWithoutSettings();

            step = "parsing template";
            ParseDesciptiveSettings(extractedTemplate);

            // The fallback, meaning a rollback restore, is used only when the template asks for it
            // for this device and configuration does not disable it.
            var useFallback = extractedTemplate.ShouldUseFallback(device) && !_settingsMgmtConfig.DisableSettingsRestorationFallback;

            step = "parsing archive";
            ParseDesciptiveSettings(archive);

            step = "merging";
            archive.MergeIntoFrom(extractedTemplate);

            // discardUnkown is true, so template or device values without a definition are left
            // out of the upload.
            var archive2upload = CreateSettingsTar(archive, true);

            var restoreAction =  useFallback ? CBSystemRestoreAction.RestoreWithRollback : CBSystemRestoreAction.RestoreWithoutRollback;

            _logger.LogDebug($"<{device.DeviceType.Key}/{device.FWVersion}/{device.Key}>: Upload settings template {(useFallback ? "" : "NOT")} using fallback option");
            return await UploadSettings(device, archive2upload.ToArray(), restoreAction);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(MergeSettings)}/{device?.Key}: Error while <{step}>");
        }

        return false;
    }

    /// <summary>
    /// Serialises a DeviceSettingsPack back into an encrypted tar. general values become the
    /// frontend JSON, sipacket values the custom UI JSON, and unknown-source values the backend
    /// XML. Every other file in the pack is copied with its existing content.
    /// </summary>
    public MemoryStream CreateSettingsTar(DeviceSettingsPack settingsPack)
    {
        // for PF4/CCP
        string? frontendSettings = null;
        string? customUISettings = null;
        string? backendSettings = null;

        List<DeviceSettingValue>? settings;

        settings = settingsPack.Settings
            .Where(x => x.Setting.Source == SettingSource.general)
            .ToList();
        if (settings.Any())
        {
            frontendSettings =
                CreateJsonFromTree(CreateSettingsTree(settings));
            // Adds an empty placeholder entry if the pack lacks this file. The loop below only
            // writes files listed in settingsPack.Files, and without the entry the generated
            // content would be dropped.
            AssertSettingsFileExists(settingsPack,
                DeviceSettingsPack.PATH_TO_FRONTEND_SETTINGS);
        }

        settings = settingsPack.Settings
            .Where(x => x.Setting.Source == SettingSource.sipacket)
            .ToList();
        if (settings.Any())
        {
            customUISettings =
                CreateJsonFromTree(CreateSettingsTree(settings));
            AssertSettingsFileExists(settingsPack,
                DeviceSettingsPack.PATH_TO_CUSTOM_UI_SETTINGS);
        }

        settings = settingsPack.Settings
            .Where(x => x.Setting.Source == SettingSource.unknown)
            .ToList();
        if (settings.Any())
        {
            backendSettings = CreateSettingsXml(
                settings.Select(x => new KeyValuePair<string, string>(x.Setting.Key, x.Value)).ToList());
            AssertSettingsFileExists(settingsPack,
                DeviceSettingsPack.PATH_TO_BACKEND_SETTINGS);
        }

        var extractedTar = new ExtractedTar();

        // Output order follows settingsPack.Files. A settings file whose source produced no values
        // is skipped, so the tar omits it instead of writing stale content.
        foreach (var file in settingsPack.Files)
        {
            byte[] content;
            if (file.Name == DeviceSettingsPack.PATH_TO_BACKEND_SETTINGS)
            {
                if (backendSettings == null)
                {
                    continue;
                }

                content = Encoding.UTF8.GetBytes(backendSettings);
            }
            else if (file.Name == DeviceSettingsPack.PATH_TO_FRONTEND_SETTINGS)
            {
                if (frontendSettings == null)
                {
                    continue;
                }

                content = Encoding.UTF8.GetBytes(frontendSettings);
            }
            else if (file.Name == DeviceSettingsPack.PATH_TO_CUSTOM_UI_SETTINGS)
            {
                if (customUISettings == null)
                {
                    continue;
                }

                content = Encoding.UTF8.GetBytes(customUISettings);
            }
            else
            {
                content = file.Content;
            }

            extractedTar.Files.Add(new ExtractedTarContentFile
            {
                Content = content,
                Name = file.Name
            });
        }

        // The tar is built uncompressed by TarHelper and then encrypted with the customer key, the
        // same target ExtractTar decrypts with.
        var tarStream = TarHelper.CreateTar(extractedTar);

        var encryptedTar = _cryptoService.EncryptSettings(tarStream.ToArray(),
            EncryptionTarget.Customer);

        return encryptedTar;
    }

    /// <summary>
    /// Serialises a descriptive archive. The content of every XML or JSON settings file is cleared,
    /// XML files are regenerated from the values grouped by their source path, and only files with
    /// non-empty content are written into a gzip tar, which is then encrypted. This method changes
    /// the files of the archive passed in.
    /// </summary>
    public MemoryStream CreateSettingsTar(SettingsArchive archive, bool discardUnkown)
    {
        IEnumerable<SettingsArchiveValue> values = null;
        if (discardUnkown)
        {
            values = archive.Values.Where(x => x.Definition != null);
        }
        else
        {
            values = archive.Values;
        }

        // Files that the metadata does not describe are left as they are and end up in the tar
        // unchanged.
        foreach (var file in archive.Files)
        {
            // Remove Contents for xml/json-encoded settings-archives (these will be filled back.)
            var metaFile = archive.Metadata.Files.FirstOrDefault(x => x.Path == file.Name);
            if (metaFile == null)
            {
                continue;
            }

            if ((metaFile.Type == SettingsFileType.XmlSettings) || (metaFile.Type == SettingsFileType.JsonSettings))
            {
                file.Content = Array.Empty<byte>();
            }
        }

        // Values are grouped by Source, which holds the archive path of the file they came from.
        // Each group therefore rebuilds exactly one file.
        foreach (var fileGroup in values.GroupBy(x => x.Source))
        {
            var metaFile = archive.Metadata.Files.FirstOrDefault(x => x.Path == fileGroup.Key);
            var content = Array.Empty<byte>();
            if (metaFile != null && metaFile.Type == SettingsFileType.XmlSettings)
            {
                var result = CreateSettingsXml(fileGroup.Select(x => new KeyValuePair<string, string>(x.Key, x.Value)).ToList());
                content = Encoding.UTF8.GetBytes(result);
            }
            else
            {
                // Non-XML groups keep an empty content. Their files were cleared above, so they
                // are skipped when the tar is written.
                _logger.LogError($"As for PF4 only xml settings are implemented, <{metaFile?.Type}> settings are ignored!");
            }

            if (content is not null)
            {
                var file = archive.Files.FirstOrDefault(x => x.Name == fileGroup.Key);
                file.Content = content;
            }
        }

        var tar = new MemoryStream();

        // The writer is disposed before tar.ToArray is read, so the completed gzip tar is what
        // gets encrypted.
        using (var tarStream = new TarWriter(tar, new TarWriterOptions(CompressionType.GZip, true)))
        {
            foreach (var file in archive.Files)
            {
                // Skips emptied settings files and any other zero-length file.
                if (file.Content.Length == 0)
                {
                    continue;
                }

                tarStream.Write(file.Name, new MemoryStream(file.Content), DateTime.Now, file.Content.Length);
            }
        }

        var encryptedTar = _cryptoService.EncryptSettings(tar.ToArray(),
            EncryptionTarget.Customer);

        return encryptedTar;
    }

    /// <summary>
    /// Compares names exactly and adds an entry with only a Name. CreateSettingsTar later replaces
    /// its content with the generated text.
    /// </summary>
    private void AssertSettingsFileExists(DeviceSettingsPack settingsPack, string path)
    {
        if (settingsPack.Files.All(x => x.Name != path))
        {
            _logger.LogInformation("Create <" + path + "> in merged template as it does not exist");
            settingsPack.Files.Add(new DeviceSettingsFile
            {
                Name = path
            });
        }
    }

    /// <summary>
    /// Produces a flat XML document: a declaration, then root lorvirio version="V1.0", then
    /// menusettings holding one element per pair. Example: [("volume","5")] yields a document whose
    /// menusettings holds the element volume with text 5. The pair order is kept, and
    /// ParseXmlSettings reads this same shape back.
    /// </summary>
    public string CreateSettingsXml(List<KeyValuePair<string, string>> list)
    {
        var xmlDoc = new XmlDocument();

        var docNode = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
        xmlDoc.AppendChild(docNode);

        var node = xmlDoc.CreateElement("lorvirio");
        var attr = xmlDoc.CreateAttribute("version");
        attr.Value = "V1.0";
        node.Attributes.Append(attr);
        xmlDoc.AppendChild(node);
        var menuNode = xmlDoc.CreateElement("menusettings");
        node.AppendChild(menuNode);
        foreach (var kvp in list)
        {
            var newNode = xmlDoc.CreateElement(kvp.Key);
            newNode.InnerText = kvp.Value;
            menuNode.AppendChild(newNode);
        }

        return xmlDoc.OuterXml;
    }

    /// <summary>
    /// Builds a node tree from the values whose keys exist in the settings cache. Keys not in the
    /// cache are dropped, so settings added as unknown during parsing never reach the JSON files.
    /// </summary>
    public SettingsNode CreateSettingsTree(List<DeviceSettingValue> settings)
    {
        var root = new SettingsNode("Settings", null);
        var allDeviceSettings = _deviceSettingsCache.GetDeviceSettings();

        foreach (var setting in settings)
        {
            if (allDeviceSettings.Any(x => x.Key == setting.Setting.Key))
            {
                root.AddNode(setting.Setting.Key, setting);
            }
        }

        return root;
    }

    /// <summary>
    /// Wraps the tree's output in one outer object and returns it as compact single-line JSON.
    /// </summary>
    public string CreateJsonFromTree(SettingsNode root)
    {
        var jsonWriter = new JTokenWriter();
        jsonWriter.WriteStartObject();
        root.FillJson(jsonWriter);
        jsonWriter.WriteEndObject();
        var token = (JObject) jsonWriter.Token;
        return token.ToString(Newtonsoft.Json.Formatting.None);
    }


    /// <summary>
    /// Writes an uncompressed tar with two entries: the template metadata serialised as JSON (with
    /// DeviceType filled from its id first) and the raw, still encrypted template bytes. Import
    /// reads both entries back by the same constant names.
    /// </summary>
    public MemoryStream Export(SettingsTemplate template)
    {
        var exportStream = new MemoryStream();
        var metaFIleStream = new MemoryStream();

        using (var sw = new StreamWriter(metaFIleStream))
        using (var writer = new JsonTextWriter(sw))
        {
            template.DeviceType = _deviceTypeService.Get(template.DeviceTypeId);
            var model = _mapper.Map<SettingsTemplateMeta>(template);
            var ser = new JsonSerializer();

            ser.Serialize(writer, model);
            // Flushing pushes the serialised JSON from the writers into metaFIleStream. Without it
            // the meta entry could be written incomplete.
            writer.Flush();

            using var tarStream = new TarWriter(exportStream, new TarWriterOptions(CompressionType.None, true));
            // Rewinds the meta stream before TarWriter reads it. Without this the meta entry would
            // be written empty.
            metaFIleStream.Position = 0;
            tarStream.Write(SettingsConst.EXPORT_META_FILE, metaFIleStream, DateTime.Now);

            using var rawFileContent = new MemoryStream(template.Content.Content);

            tarStream.Write(SettingsConst.EXPORT_TEMPLATE_FILE, rawFileContent, template.CreatedAt);
        }

        return exportStream;
    }

    /// <summary>
    /// Reads an export produced by Export and stores it as a new template. The outer tar is not
    /// encrypted, so ExtractTar runs without decryption. A missing meta or template entry makes
    /// First throw. Null is returned when the template content is empty or the name is missing.
    /// </summary>
    public SettingsTemplate Import(Stream importStream)
    {
        importStream.Position = 0;
        var template = new SettingsTemplate();

        var mem = new MemoryStream();
        importStream.CopyTo(mem);

        // ExtractTar rewinds mem itself, which is needed because CopyTo leaves the position at the
        // end.
        var tar = ExtractTar(mem, false);

        var metaFileContent = tar.Files.First(x => x.Name == SettingsConst.EXPORT_META_FILE);
        var descriptiveMeta = JsonConvert.DeserializeObject<SettingsTemplateMeta>(Encoding.UTF8.GetString(metaFileContent.Content));

        var rawTemplate = tar.Files.First(x => x.Name == SettingsConst.EXPORT_TEMPLATE_FILE);

        var rawContent = new MemoryStream(rawTemplate.Content);

        template.CreatedAt = descriptiveMeta.CreatedAt;
        template.Name = descriptiveMeta.Name;
        template.FWVersion = descriptiveMeta.FWVersion;
        // The device type is rebuilt from the meta file and the template's own format rather than
        // trusted by id, because GuessDeviceType maps ids between numbering schemes.
        template.DeviceTypeId = this.GuessDeviceType(descriptiveMeta, rawTemplate).Id;

        if (rawContent.Length > 0 && !string.IsNullOrEmpty(template.Name))
        {
            // The persistence service is resolved from a new scope that lives only for this block.
            // A template name that already exists is rejected with
            // SettingsTemplateAlreadyExistsException before anything is saved.
            using var scope = _scopeFactory.CreateScope();
            var persistenceService = scope.ServiceProvider.GetRequiredService<ISettingsPersistenceService>();
            if (persistenceService.GetByName(template.Name) != null)
            {
                throw new Services.Settings.Exceptions.SettingsTemplateAlreadyExistsException(template.Name);
            }

            return persistenceService.TrySave(template.Name, template.FWVersion,
                template.DeviceTypeId, rawContent, template.CreatedAt);
        }

        return null;
    }

    /// <summary>
    /// Picks a device type for an imported template. A matching device type name in the meta wins.
    /// Otherwise the id is kept or translated through the table below, and the result is checked
    /// against the settings family found in the template bytes. A mismatch falls back to a fixed
    /// device type per family, and an unknown family throws.
    /// </summary>
    private DeviceType GuessDeviceType(SettingsTemplateMeta template, ExtractedTarContentFile rawTemplate)
    {
        var unknownDeviceType = _deviceTypeService.Get(255);
        var deviceType = _deviceTypeService.GetDeviceType(template.DeviceType);
        if (!string.IsNullOrEmpty(template.DeviceType) && deviceType != null)
        {
            return deviceType;
        }

        // isNew is true when id 255 does not resolve in this database. isOld is true for ids below
        // 40 other than 8, 9, 13 and 14. Ids 15 to 19 are always kept as they are.
        var isNew = unknownDeviceType == null;
        var isOld = template.DeviceTypeId < 40 && !new[] { 8, 9, 13, 14 }.Contains(template.DeviceTypeId);
        var isNewAddition = template.DeviceTypeId >= 15 &&
                            template.DeviceTypeId <= 19;

        var oldFamily = GetDeviceSettingsFamily(rawTemplate);
        _logger.LogDebug(
            $"Determine DeviceType: IsNew D={isNew}/T={isOld}, A={isNewAddition}, T-Family={oldFamily}");

        var deviceTypeId = -1;

        var mapOldDeviceTypeId2New = new List<DeviceTypeMapping>
        {
            new() {IdOld = 8, IdNew = 24},
            new() {IdOld = 9, IdNew = 23},
            new() {IdOld = 13, IdNew = 20},
            new() {IdOld = 14, IdNew = 19},
            new() {IdOld = 15, IdNew = 18},
            new() {IdOld = 16, IdNew = 17},
            new() {IdOld = 17, IdNew = 16},
            new() {IdOld = 18, IdNew = 15},
            new() {IdOld = 19, IdNew = 27},
            new() {IdOld = 40, IdNew = 11},
            new() {IdOld = 61, IdNew = 5},
            new() {IdOld = 70, IdNew = 4},
            new() {IdOld = 80, IdNew = 3},
            new() {IdOld = 81, IdNew = 2},
            new() {IdOld = 82, IdNew = 25},
            new() {IdOld = 83, IdNew = 28},
            new() {IdOld = 84, IdNew = 29},
            new() {IdOld = 85, IdNew = 30},
            new() {IdOld = 86, IdNew = 31},
            new() {IdOld = 87, IdNew = 32},
            new() {IdOld = 88, IdNew = 33},
            new() {IdOld = 255, IdNew = 26}
        };

        // The id is translated only when isNew and isOld differ. Example: if 255 does not resolve,
        // id 40 is not old and maps through IdOld 40 to IdNew 11. If 255 resolves, id 11 counts as
        // old and maps through IdNew 11 back to IdOld 40.
        if (isNew == isOld || isNewAddition)
        {
            _logger.LogDebug($"Determine DeviceType: <{template.DeviceTypeId}> 1:1 deviceType");
            deviceTypeId = template.DeviceTypeId;
        }
        else
        {
            DeviceTypeMapping? mapping;
            if (isOld)
            {
                mapping = mapOldDeviceTypeId2New.FirstOrDefault(x => x.IdNew == template.DeviceTypeId);
            }
            else
            {
                mapping = mapOldDeviceTypeId2New.FirstOrDefault(x => x.IdOld == template.DeviceTypeId);
            }

            // An id missing from the table leaves deviceTypeId at -1. The family check below then
            // decides the result.
            if (mapping == null)
            {
                _logger.LogWarning(
                    $"Cannot guess deviceType for templates deviceType {template.DeviceTypeId} based on id");
            }
            else
            {
                deviceTypeId = isNew ? mapping.IdNew : mapping.IdOld;
                _logger.LogDebug(
                    $"Determine DeviceType: {template.DeviceTypeId} -> {deviceTypeId}");
            }
        }

        // The guessed type is accepted only when its family matches the family detected from the
        // template bytes.
        deviceType = _deviceTypeService.Get(deviceTypeId);
        var deviceSettingFamily = this.GetDeviceSettingsFamily(deviceType);
        if (deviceSettingFamily == oldFamily)
        {
            _logger.LogDebug(
                $"Determine DeviceType: DeviceTypeFamily {deviceSettingFamily} meets: {template.DeviceTypeId} -> {deviceTypeId}");
            return deviceType;
        }

        _logger.LogWarning(
            $"Determine DeviceType: Families don't meet. Use fallback: {deviceSettingFamily} -> {oldFamily}");

        // When the families differ, a fixed device type is chosen by its key for each known
        // family, whatever the id said.
        if (oldFamily == DeviceSettingsFamily.CB13_EU)
        {
            return _deviceTypeService.GetDeviceType("CB1");
        }

        if (oldFamily == DeviceSettingsFamily.PF1)
        {
            return _deviceTypeService.GetDeviceType("VZ8_NEOP");
        }

        if (oldFamily == DeviceSettingsFamily.PF4)
        {
            return _deviceTypeService.GetDeviceType("VZ8_UHD");
        }

        throw new ArgumentException($"Unkown device type '{template.DeviceTypeId}'");
    }

    /// <summary>
    /// Checks PF1, then PF4, then CB, so a type that reports more than one of these gets the first
    /// family that matches. A null type counts as Unknown.
    /// </summary>
    private DeviceSettingsFamily GetDeviceSettingsFamily(DeviceType? deviceType)
    {
        if (deviceType == null)
        {
            return DeviceSettingsFamily.Unknown;
        }

        if (deviceType.IsPF1)
        {
           return DeviceSettingsFamily.PF1;
        } 
        if (deviceType.IsPF4)
        {
            return DeviceSettingsFamily.PF4;
        }

        if (deviceType.IsCB)
        {
            return DeviceSettingsFamily.CB13_EU;
        }


        return DeviceSettingsFamily.Unknown;
    }

    /// <summary>
    /// Detects the family by trying to read the template as a descriptive archive. Success means
    /// PF4. A missing descriptive meta file, which surfaces as FileNotFoundException from
    /// GetSettingsArchiveFromTar, means CB13_EU. Any other parse failure, including decryption or
    /// unpacking errors that ExtractTar wraps, means PF1.
    /// </summary>
    private DeviceSettingsFamily GetDeviceSettingsFamily(ExtractedTarContentFile rawTemplate)
    {
        try
        {
            using MemoryStream ms = new MemoryStream(rawTemplate.Content);
            var archive = this.ExtractDescriptiveSettingsArchive(ms);
            _logger.LogDebug($"Template could be decrypted and parsed. It has {archive.Files.Count} files.");
            return DeviceSettingsFamily.PF4;
        }
        catch (SettingsParseException ex)
        {
            // Only the direct InnerException is checked. A failure in ExtractTar arrives here
            // wrapped twice, as a SettingsParseException inside a SettingsParseException, and
            // therefore counts as PF1.
            if (ex.InnerException is FileNotFoundException)
            {
                return DeviceSettingsFamily.CB13_EU;
            }

            return DeviceSettingsFamily.PF1;
        }
    }

    /// <summary>
    /// Decrypts unless isAlreadyDecrypted is true, unpacks the tar and builds a DeviceSettingsPack.
    /// Any failure, including one already wrapped by ExtractTar, is wrapped again in
    /// SettingsParseException.
    /// </summary>
    public DeviceSettingsPack ParseSettingsArchive(MemoryStream cipherStream, bool isAlreadyDecrypted,
        bool discardUnknown, int deviceTypeId, string fw)
    {
        string filename = null;
        try
        {
            var tar = ExtractTar(cipherStream, !isAlreadyDecrypted);
            return GetDeviceSettingsPackFromTar(discardUnknown, tar, deviceTypeId, fw);
        }
        catch (Exception ex)
        {
            var msg = "Error when parsing " + filename;
            _logger.LogError(ex, msg);
            throw new SettingsParseException(msg, ex);
        }
    }

    /// <summary>
    /// Parses the backend XML as unknown-source settings, then the frontend JSON as general
    /// settings, then the custom UI JSON as sipacket settings, and skips any file that is absent.
    /// Afterwards every tar file, the settings files included, is copied into the pack's Files, so
    /// the pack can be repacked later.
    /// </summary>
    private DeviceSettingsPack GetDeviceSettingsPackFromTar(bool discardUnknown, ExtractedTar tar, int deviceTypeId, string fwVersion)
    {
        var rs = new DeviceSettingsPack(false);
        var sw = Stopwatch.StartNew();
        var knownSettings = _deviceSettingsCache.GetDeviceSettings();
        var xmlSettings =
            tar.Files.FirstOrDefault(x =>
                x.Name == DeviceSettingsPack.PATH_TO_BACKEND_SETTINGS);
        if (xmlSettings != null)
        {
            ParseXmlSettings(Encoding.UTF8.GetString(xmlSettings.Content), knownSettings,
                SettingSource.unknown, ref rs, discardUnknown, deviceTypeId, fwVersion);
            _logger.LogDebug($"CST: {sw.ElapsedMilliseconds}ms by ParseXmlSettigs");
            sw.Restart();
        }

        var jsonSettings =
            tar.Files.FirstOrDefault(x =>
                x.Name == DeviceSettingsPack.PATH_TO_FRONTEND_SETTINGS);
        if (jsonSettings != null)
        {
            ParseJsonSettings(Encoding.UTF8.GetString(jsonSettings.Content), knownSettings,
                SettingSource.general, ref rs, discardUnknown, deviceTypeId, fwVersion);
            _logger.LogDebug($"CST: {sw.ElapsedMilliseconds}ms by ParseJsonSettigs (frontend)");
            sw.Restart();
        }

        jsonSettings =
            tar.Files.FirstOrDefault(x =>
                x.Name == DeviceSettingsPack.PATH_TO_CUSTOM_UI_SETTINGS);
        if (jsonSettings != null)
        {
            ParseJsonSettings(Encoding.UTF8.GetString(jsonSettings.Content), knownSettings,
                SettingSource.sipacket, ref rs, discardUnknown, deviceTypeId, fwVersion);
            _logger.LogDebug($"CST: {sw.ElapsedMilliseconds}ms by ParseJsonSettigs (customUI)");
            sw.Restart();
        }

        // Files are copied with their raw content. CreateSettingsTar later regenerates the
        // settings files from the values.
        tar.Files.ForEach(x => { rs.Files.Add(new DeviceSettingsFile {Name = x.Name, Content = x.Content}); });
        return rs;
    }

    /// <summary>
    /// For each metadata file that exists in the archive, parses it as JSON or XML according to its
    /// type and adds each key/value pair to the archive under that file. Other file types, and
    /// files without any pairs, add nothing.
    /// </summary>
    public void ParseDesciptiveSettings(SettingsArchive archive)
    {
        foreach (var file in archive.Metadata.Files)
        {
            Dictionary<string, string> parsedSettings = null;
            var archiveFile = archive.Files.FirstOrDefault(x => x.Name == file.Path);
            if (archiveFile == null)
            {
                _logger.LogDebug("File <" + file.Path + "> does not exist in archive -> skip");
                continue;
            }

            if (file.Type == SettingsFileType.JsonSettings)
            {
                parsedSettings = ParseJsonSettings(Encoding.UTF8.GetString(archiveFile.Content), file.Path);
            }
            else if (file.Type == SettingsFileType.XmlSettings)
            {
                parsedSettings = ParseXmlSettings(Encoding.UTF8.GetString(archiveFile.Content), file.Path);
            }

            if (parsedSettings?.Any() == true)
            {
                foreach (var s in parsedSettings)
                {
                    archive.AddSettingsValue(file, s.Key, s.Value);
                }
            }
        }
    }

    /// <summary>
    /// Decrypts and unpacks the stream, then requires the descriptive meta file. Every failure is
    /// wrapped in SettingsParseException, with the original exception as the inner exception.
    /// </summary>
    public SettingsArchive ExtractDescriptiveSettingsArchive(MemoryStream cipherStream)
    {
        string filename = null;
        try
        {
            var tar = ExtractTar(cipherStream);
            return GetSettingsArchiveFromTar(tar);
        }
        catch (Exception ex)
        {
            var msg = "Error when parsing " + filename;
            _logger.LogError(ex, msg);
            throw new SettingsParseException(msg, ex);
        }
    }


    /// <summary>
    /// Throws FileNotFoundException when the descriptive meta file is missing.
    /// GetDeviceSettingsFamily relies on that exception type to tell CB archives from others. The
    /// metadata gets parent references set, and all tar files are copied into the archive.
    /// </summary>
    private static SettingsArchive GetSettingsArchiveFromTar(ExtractedTar tar)
    {
        var archive = new SettingsArchive();
        var meta = tar.Files.FirstOrDefault(x => x.Name == SettingsConst.DESCRIPTIVE_META_FILE);
        if (meta == null)
        {
            throw new FileNotFoundException("Meta file " + SettingsConst.DESCRIPTIVE_META_FILE + " does not exist.");
        }

        archive.Metadata = JsonConvert.DeserializeObject<SettingsMetadata>(Encoding.UTF8.GetString(meta.Content));
        archive.Metadata.SetParentReferences();

        tar.Files.ForEach(x => { archive.Files.Add(new SettingsArchiveFile {Name = x.Name, Content = x.Content}); });

        return archive;
    }

    /// <summary>
    /// Parses the XML and adds each pair to rs through TryAdd using the given source. Duplicate
    /// keys were already dropped by the dictionary parse.
    /// </summary>
    public void ParseXmlSettings(string xml, List<DeviceSetting> settings, SettingSource source,
        ref DeviceSettingsPack rs, bool discardUnknown, int? deviceTypeId, string fw)
    {
        var parsedSettings = ParseXmlSettings(xml, source.ToString());
        foreach (var values in parsedSettings)
        {
            TryAdd(values.Key, values.Value, settings, source, rs, discardUnknown, deviceTypeId, fw);
        }
    }

    /// <summary>
    /// Reads the first child element of the document's last node, which is the menusettings element
    /// written by CreateSettingsXml, and maps each child element name to its inner text. A document
    /// without that level returns an empty dictionary. Load errors are logged and rethrown.
    /// </summary>
    public Dictionary<string, string> ParseXmlSettings(string xml, string source)
    {
        var parsedSettings = new Dictionary<string, string>();
        // Removes the "<>0</>" fragment, an element without a name that is not well-formed XML and
        // would make Load fail.
        xml = xml.Replace("<>0</>", string.Empty);
        var doc = new XmlDocument();
        try
        {
            var reader = new MemoryStream(Encoding.UTF8.GetBytes(xml));
            using XmlReader xmlReader = XmlReader.Create(reader);
            doc.Load(xmlReader);
            var xmlSettingsSet = doc?.LastChild?.FirstChild;
            if (xmlSettingsSet != null && xmlSettingsSet.HasChildNodes)
            {
                for (int i = 0; i < xmlSettingsSet.ChildNodes.Count; i++)
                {
                    var key = xmlSettingsSet.ChildNodes[i].Name;
                    var value = xmlSettingsSet.ChildNodes[i].InnerText;
                    // The first occurrence of a key wins. Later duplicates are only logged, so
                    // their values are lost.
                    if (parsedSettings.ContainsKey(key))
                    {
                        _logger.LogError($"Key <{key}> does already exist in <{source}>!");
                    }
                    else
                    {
                        parsedSettings.Add(key, value);
                    }
                }
            }

            return parsedSettings;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Error at parsing xml of length <{xml?.Length}>, source={source}.");
            throw;
        }
    }

    public void ParseJsonSettings(string json, List<DeviceSetting> settings, SettingSource source,
        ref DeviceSettingsPack rs, bool discardUnknown, int? deviceTypeId, string fw)
    {
        var parsedSettings = ParseJsonSettings(json, source.ToString());
        foreach (var values in parsedSettings)
        {
            TryAdd(values.Key, values.Value, settings, source, rs, discardUnknown, deviceTypeId, fw);
        }
    }

    /// <summary>
    /// Reads the top-level "Settings" property and lets JsonHelper.ParseJson fill the dictionary
    /// from it. A "Settings" value with no children yields an empty result. Parse errors are logged
    /// with the text length and source, and rethrown.
    /// </summary>
    public Dictionary<string, string> ParseJsonSettings(string json, string source)
    {
        var parsedSettings = new Dictionary<string, string>();
        try
        {
            var parsed = Newtonsoft.Json.Linq.JObject.Parse(json);
            if (parsed != null && parsed["Settings"].HasValues)
            {
                JsonHelper.ParseJson(parsed["Settings"], parsedSettings);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Error at parsing json of length <{json?.Length}>, source={source}.");
            throw;
        }

        return parsedSettings;
    }

    /// <summary>
    /// Resolves a parsed key to a known setting. Candidates share the key (case-insensitive) and
    /// the source. The one whose group supports the device type and whose firmware range covers fw
    /// is preferred, and otherwise the first candidate is taken. With no candidate, a bare setting
    /// carrying only Key and Source is added unless discardUnknown is set, in which case the key is
    /// only traced.
    /// </summary>
    private void TryAdd(string key, string value, List<DeviceSetting> knownSettings, SettingSource source,
        DeviceSettingsPack rs, bool discardUnknown, int? deviceTypeId, string fw)
    {
        var settingsMatchingName = knownSettings.Where(x =>
            string.Compare(x.Key, key, true) == 0 &&
            x.Source == source);
        // The same key can appear in several groups. For example, two cached settings named
        // "volume" in general, for different device types, resolve to the one supporting
        // deviceTypeId, falling back to the first when neither matches.
        var matchingSetting = settingsMatchingName.FirstOrDefault(x =>
            x.Group.SupportedDeviceTypes.Any(a => a.TypeId == deviceTypeId) && x.IsSupported(fw));
        if (matchingSetting == default)
        {
            matchingSetting = settingsMatchingName.FirstOrDefault();
        }

        if (matchingSetting != default)
        {
            rs.Settings.Add(new DeviceSettingValue(matchingSetting, value));
        }
        else
        {
            if (!discardUnknown)
            {
                rs.Settings.Add(new DeviceSettingValue(
                    new DeviceSetting
                    {
                        Key = key,
                        Source = source,
                    }, value));
            }
            else
            {
                _logger.LogTrace(
                    $"Key {key}/value {value} is ignored, as there was no matching {source}-setting out of {knownSettings.Count} settings found");
            }
        }
    }

    /// <summary>
    /// Returns true when any setting in the pack belongs to one of the listed network, certificate,
    /// security, remote-access or external-display groups. Settings in those groups are the ones
    /// that call for a rollback restore. Every setting must have a Setting.Group, because
    /// Group.Type is read for each one.
    /// </summary>
    public bool ShouldUseRollbackOption(DeviceSettingsPack settingsPack)
    {
        var dangerousGroups = new HashSet<DeviceSettingsGroupType>
        {
            DeviceSettingsGroupType.Network,
            DeviceSettingsGroupType.IpcNetwork,
            DeviceSettingsGroupType.VzNetwork,
            DeviceSettingsGroupType.VzAdvancedNetwork,
            DeviceSettingsGroupType.IpcCertificate,
            DeviceSettingsGroupType.VzSecurity,
            DeviceSettingsGroupType.NetworkWifi,
            DeviceSettingsGroupType.NetworkWifiManualConfig,
            DeviceSettingsGroupType.NetworkMobile,
            DeviceSettingsGroupType.NetworkMobileManualConfig,
            DeviceSettingsGroupType.NetworkLan1,
            DeviceSettingsGroupType.NetworkLan2,
            DeviceSettingsGroupType.SecurityHttps,
            DeviceSettingsGroupType.NetworkWireless,
            DeviceSettingsGroupType.Lan2Network,
            DeviceSettingsGroupType.IpcUSBNetwork,
            DeviceSettingsGroupType.IpcVNC,
            DeviceSettingsGroupType.IpcUSBNCM,
            DeviceSettingsGroupType.CCPExtDisplay
        };

        return settingsPack.Settings.Any(x => dangerousGroups.Contains(x.Setting.Group.Type));
    }
}
