/*
 * Builds, migrates and saves the application's JSON settings file in the data directory, and
 * exposes those settings to the UI as groups driven by attributes. At startup ConfigureConfigs
 * starts from the defaults of AppSettings and merges the environment, platform and machine
 * override files over them, then the existing appsettings.json. It then fills empty secrets,
 * carries values forward from older settings layouts and applies dynamic defaults. It rewrites the
 * file only when its text changed, then registers it and the Serilog files with the configuration
 * builder. GetAppSettingsDto reflects over the AppSettings properties and their attributes to
 * build nested groups and items, filtered by hosting platform and storage type. MergeSettingValues
 * writes edited items back onto an AppSettings instance and reports whether any value that needs a
 * restart changed, and SetAppSettings saves the instance to disk.
 */
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.Text.Json;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Api.Enums;
using LorviRio.MgmtTool.Api.Helpers.Log;
using LorviRio.MgmtTool.Api.Services;
using LorviRio.MgmtTool.Api.Services.Licensing;
using LorviRio.MgmtTool.Dal.Jobs;
using LorviRio.MgmtTool.Dal.Shared.Attributes;
using LorviRio.MgmtTool.Dal.Shared.Enums;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.Enums;
using LorviRio.MgmtTool.Shared.Helpers;



namespace LorviRio.MgmtTool.Api.Helpers
{
    /// <summary>
    /// Stateless helpers; the only state they touch is the settings files under
    /// EnvironmentHelper.DataPath and the static receiver list handed to
    /// MigrateEventLogNotificationSettings.
    /// </summary>
    public static class ConfigHelper
    {
        /// <summary>
        /// Every read and write of the main settings file in this class combines this name with
        /// EnvironmentHelper.DataPath.
        /// </summary>
        public const string SETTINGS_MAIN_FILE = "appsettings.json";
        public const string SETTINGS_ENV_FILE = "appsettings-env.json";
        public const string SETTINGS_TEST_FILE = "appsettings-test.json";

        /// <summary>
        /// Mutates mainConfig in place and expects both sections, each with a Secret key, to exist.
        /// A null or empty secret is replaced by a random string. Because ConfigureConfigs calls
        /// this after merging the existing file, a secret already stored on disk is kept across
        /// restarts.
        /// </summary>
        public static void AssertRandomKeys(JObject mainConfig)
        {
            if (string.IsNullOrEmpty(mainConfig["DatabaseConfig"]["Secret"].ToString()))
            {
                mainConfig["DatabaseConfig"]["Secret"] = StringHelper.RandomString(100);
            }
            if (string.IsNullOrEmpty(mainConfig["TokenConfig"]["Secret"].ToString()))
            {
                mainConfig["TokenConfig"]["Secret"] = StringHelper.RandomString(345);
            }
        }

        /// <summary>
        /// Reads the raw previous file and writes only into newSettings, filling keys that older
        /// layouts lacked. A null previousSettings means a first start, so there is nothing to
        /// migrate. The outer try logs any failure instead of throwing, and any step that finished
        /// before the failure stays applied.
        /// </summary>
        public static void ApplySettingMigrations(JObject previousSettings, JObject newSettings, ISimpleLogger logger)
        {
            if (previousSettings == null) return;

            try
            {
                #region MailServer Migration

                // Older files have a MailServer section but no ProviderType. If their SMTP values
                // pass SmtpSettingsValid, the provider is set explicitly to Smtp; otherwise the
                // merged default stays.
                if (previousSettings.TryGetValue("MailServer", StringComparison.InvariantCultureIgnoreCase, out var oldMailSettingsToken))
                {
                    var oldMailSettings = oldMailSettingsToken as JObject;

                    if (!oldMailSettings.TryGetValue("ProviderType", StringComparison.InvariantCultureIgnoreCase, out var _))
                    {
                        // Deserializing the whole old section lets the existing SmtpSettingsValid
                        // rule decide, instead of checking the individual keys here.
                        var oldSmtpMailServerConfig = JsonConvert.DeserializeObject<MailServerConfig>(oldMailSettingsToken.ToString());
                        if (oldSmtpMailServerConfig.SmtpSettingsValid)
                        {
                            newSettings["MailServer"]["ProviderType"] = (int)EmailProviderType.Smtp;
                            logger.LogInformation("Automatic settings-migration initialized value for 'MailServer.ProviderType' with 'Smtp'");
                        }
                    }
                }

                // Second pass over the same section. Each key is migrated only when the new key is
                // absent from the old file, so a value the user already set is never overwritten.
                if (previousSettings.TryGetValue("MailServer", StringComparison.InvariantCultureIgnoreCase, out var oldMailToken))
                {
                    var oldMailSettings = oldMailToken as JObject;

                    if (!oldMailSettings.TryGetValue("ConnectionSecurity", StringComparison.InvariantCultureIgnoreCase, out var _) && oldMailSettings.TryGetValue("UseSSL", StringComparison.InvariantCultureIgnoreCase, out var useSSLToken))
                    {
                        // For example, UseSSL true with no ConnectionSecurity gives SslOnConnect.
                        // UseSSL false leaves whatever value the merge produced.
                        var useSSL = useSSLToken.Value<bool>();

                        if (useSSL)
                        {
                            newSettings["MailServer"]["ConnectionSecurity"] = (int)MailKit.Security.SecureSocketOptions.SslOnConnect;
                            logger.LogInformation("Automatic settings-migration initialized value for 'MailServer.ConnectionSecurity' with 'SslOnConnect'");
                        }
                    }
                    // Older layouts used Sender as the login name, so its value becomes Username
                    // when no Username was stored.
                    if (!oldMailSettings.TryGetValue("Username", StringComparison.InvariantCultureIgnoreCase, out var _) && oldMailSettings.TryGetValue("Sender", StringComparison.InvariantCultureIgnoreCase, out var senderToken))
                    {
                        var username = senderToken.Value<string>();
                        newSettings["MailServer"]["Username"] = username;
                        logger.LogInformation($"Automatic settings-migration initialized value for 'MailServer.{nameof(MailServerConfig.Username)}' with '{username}'");
                    }
                }

                #endregion

                #region Hosting Migration

                // HostingDomain moved from DeviceManagement.ManagementHub.EmailNotification to the
                // Hosting section. If any segment of the old path is missing, SelectToken returns
                // null, and an empty old value is ignored.
                var oldPath_HostingDomain = $"{nameof(AppSettings.DeviceManagement)}.ManagementHub.EmailNotification.{nameof(HostingConfig.HostingDomain)}";
                var oldHostingDomain = ((JToken)previousSettings).SelectToken(oldPath_HostingDomain)?.Value<string>();

                if (!string.IsNullOrEmpty(oldHostingDomain))
                {
                    newSettings["Hosting"][nameof(HostingConfig.HostingDomain)] = oldHostingDomain;
                    logger.LogInformation($"Automatic settings-migration initialized value for 'Hosting.{nameof(HostingConfig.HostingDomain)}' with value '{oldHostingDomain}'");
                }

                #endregion

                #region Updates

                // Receivers are read only when EmailNotifications is true and
                // NotificationReceivers exists. Nothing is written to newSettings here; the values
                // only reach the static field.
                if (previousSettings.TryGetValue("EventLog", StringComparison.InvariantCultureIgnoreCase, out var oldEventLogToken))
                {
                    var oldEventLogSettings = (oldEventLogToken as JObject);

                    if(oldEventLogSettings.TryGetValue("EmailNotifications", StringComparison.InvariantCultureIgnoreCase, out var oldEventLogEmailNotificationToken))
                    {
                        var enabled = oldEventLogEmailNotificationToken.Value<bool>();
                        if(enabled && oldEventLogSettings.TryGetValue("NotificationReceivers", StringComparison.InvariantCultureIgnoreCase, out var oldEventLogNotificationReceiversToken))
                        {
                            // The inner try means a receivers value that isn't an array of strings
                            // only logs a warning, and the rest of the migration keeps its
                            // results.
                            try
                            {
                                // store NotificationReceivers in a static variable to be used later by the migration job
                                MigrateEventLogNotificationSettings.EventLogNotificationReceivers = oldEventLogNotificationReceiversToken.Value<JArray>()
                                    .Select(o => o.Value<string>())
                                    .ToArray();
                            }
                            catch (Exception ex)
                            {
                                logger.LogWarning("Failed to parse EventLog.NotificationReceivers: " + ex.ToString());
                            }
                        }
                    }
                }

                #endregion
            }
            catch (Exception ex)
            {
                logger.LogError("Appsettings-migration failed: " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns false instead of throwing, and ConfigureConfigs relies on that result to decide
        /// whether the override files may be deleted.
        /// </summary>
        private static bool TryWriteSettingsJson(string path, JObject json, ISimpleLogger logger)
        {
            try
            {
                var drives = DriveInfo.GetDrives();
                // Matches the drive whose Name equals the path root. If no drive matches, the
                // fallback long.MaxValue lets the write go ahead.
                var correspondingDrive = drives?.Where(driveInfo => driveInfo.Name == Path.GetPathRoot(path))
                    ?.FirstOrDefault();
                // catch unknown path roots & handle available disk space in KB
                var availableDiskSpace = (correspondingDrive?.AvailableFreeSpace ?? long.MaxValue) / 1024;
                // The free space was divided by 1024 above. For example, 409600 bytes free gives
                // 400, which is below 500, so the file is not written.
                if (availableDiskSpace < 500)
                {
                    logger.LogError($"Appsettings.json not updated due to limited disk space. (Available space on drive <{correspondingDrive?.Name ?? "Unknown"}> is {availableDiskSpace}MB)");
                    return false;
                }

                // File.CreateText truncates an existing file, so the whole settings object is
                // rewritten rather than patched.
                using (StreamWriter file = File.CreateText(path))
                using (JsonTextWriter writer = new JsonTextWriter(file))
                {
                    writer.Formatting = Formatting.Indented;
                    json.WriteTo(writer);
                }
                return true;
            }
            catch(Exception ex)
            {
                logger.LogError("Failed to write appsettings.json to path " + path + ": " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Builds the set of flags that hold in the current environment. HasFlag then requires
        /// every bit of the requested visibility to be in that set.
        /// </summary>
        private static bool IsSettingVisible(AppSettingVisibility visibility)
        {
            var current = AppSettingVisibility.None;
            // Add Platform Visibility;
            if (EnvironmentHelper.IISHosted || !EnvironmentHelper.IsProduction)
                current |= AppSettingVisibility.Windows;
            if(!EnvironmentHelper.IISHosted)
                current |= AppSettingVisibility.ContainerBased;
            // Add StorageType Visibility;
            if (ConnectionStringsConfig.StaticStorageType != StorageType.Postgres)
                current |= AppSettingVisibility.IsSQLite;
            else
                current |= AppSettingVisibility.IsPostgres;

            return current.HasFlag(visibility);
        }

        /// <summary>
        /// Recursive reflection walk. obj is the section instance being read, groups is the list
        /// that receives the finished group, and newGroup is the DTO being filled, which is null at
        /// the root. Properties with AppSettingGroupAttribute recurse and build subgroups; other
        /// properties become items of newGroup.
        /// </summary>
        private static void ReadSettingGroups(object obj, List<ApplicationSettingGroupDto> groups, ApplicationSettingGroupDto newGroup = null, LorviRio.MgmtTool.Api.Services.Licensing.LicenseType licenseType = LorviRio.MgmtTool.Api.Services.Licensing.LicenseType.Free)
        {
            Type type = obj.GetType();
            var skipThisGroup = false;
            foreach (PropertyInfo prop in type.GetProperties())
            {
                var value = prop.GetValue(obj);

                var fileOnlyAttribute = prop.GetCustomAttribute<AppSettingFileOnlyAttribute>();
                // A file-only bool equal to SkipIf is hidden from the UI. With SkipParentGroup
                // set, break plus the check at the end drops the whole group, including items and
                // subgroups already collected for it.
                if (fileOnlyAttribute is not null && value is bool boolValue && fileOnlyAttribute.SkipIf == boolValue)
                {
                    // Skip for file-only settings when the value is set to skipIf value.
                    if (!fileOnlyAttribute.SkipParentGroup) continue;

                    skipThisGroup = true; // If skipParentGroup is true, skip the whole parent group
                    break;
                }

                var groupAttribute = prop.GetCustomAttribute<AppSettingGroupAttribute>();
                var visibilityAttribute = prop.GetCustomAttribute<AppSettingVisibilityAttribute>();
                var groupActionAttributes = prop.GetCustomAttributes<AppSettingGroupActionAttribute>();
                var groupActionVisibilityAttributes = prop.GetCustomAttributes<AppSettingGroupActionVisibilityAttribute>();
                // The group DTO is not added here; the recursive call appends it to the chosen
                // list at its own end, and only if it turned out non-empty.
                if (groupAttribute != null) // groups
                {
                    if (!IsSettingVisible(groupAttribute.Visibility))
                        continue;

                    var actions = new List<ApplicationSettingGroupActionDto>();
                    // Every action of a group gets the same visibility array, built from all the
                    // action-visibility attributes on the property. The array is null when there
                    // are none.
                    groupActionAttributes.ToList().ForEach(a => actions.Add(new ApplicationSettingGroupActionDto()
                    {
                        Title = a.Title,
                        Action = a.Action,
                        Visibility = groupActionVisibilityAttributes?.Any() == true ? groupActionVisibilityAttributes.Select(g => new ApplicationSettingVisibilityDto()
                        {
                            ReferenceSectionName = g.SectionName,
                            ReferencePropertyName = g.PropertyName,
                            ReferencePropertyValue = g.PropertyValue.ToString()
                        }).ToArray() : null
                    }));

                    var group = new ApplicationSettingGroupDto()
                    {
                        Title = groupAttribute.Alias ?? prop.Name,
                        GroupName = prop.Name,
                        Visibility = visibilityAttribute is null ? null : new ApplicationSettingVisibilityDto()
                        {
                            ReferenceSectionName = visibilityAttribute.SectionName,
                            ReferencePropertyName = visibilityAttribute.PropertyName,
                            ReferencePropertyValue = visibilityAttribute.PropertyValue.ToString()
                        },
                        Actions = actions.ToArray()
                    };

                    // Children of the root AppSettings go into the top-level list. Deeper levels
                    // nest into the current group's Groups.
                    ReadSettingGroups(value, type == typeof(AppSettings) ? groups : newGroup.Groups, group, licenseType);
                }
                else // items
                {
                    var attribute = prop.GetCustomAttribute<AppSettingAttribute>();
                    // Only properties marked with AppSettingAttribute become items, and those
                    // marked LicenseRequired are left out as well.
                    if (attribute == null || !IsSettingVisible(attribute.Visibility) || attribute.LicenseRequired)
                        continue;

                    var valueRangeAttribute = prop.GetCustomAttribute<AppSettingValueRangeAttribute>();
                    var valueUnitAttribute = prop.GetCustomAttribute<AppSettingValueUnitAttribute>();
                    var valueMaskAttribute = prop.GetCustomAttribute<AppSettingValueMaskAttribute>();
                    var valueHintAttribute = prop.GetCustomAttribute<AppSettingValueHintAttribute>();
                    var valueVisibilityAttribute = prop.GetCustomAttribute<AppSettingVisibilityAttribute>();

                    var specificPropertyType = prop.PropertyType;
                    // The Password flag is passed along so the declared property type alone
                    // doesn't decide how the value is presented.
                    var valueType = AppSettingsValueTypeMappingExtensions.ToValueType(specificPropertyType, attribute.Password);

                    var options = new List<ApplicationSettingItemOptionDto>();
                    // Enum options use the int cast as Key and the member name as DisplayText. For
                    // example, a member with value 2 becomes option {Key = 2, DisplayText = its
                    // name}.
                    if (valueType == ApplicationSettingValueType.Enum)
                    {
                        foreach (var enumValue in Enum.GetValues(specificPropertyType))
                        {
                            var key = (int)enumValue;
                            var displayText = Enum.GetName(specificPropertyType, key);
                            options.Add(new ApplicationSettingItemOptionDto()
                            {
                                Key = key,
                                DisplayText = displayText
                            });
                        }
                    }

                    // Value holds the live property value. When the client sends it back,
                    // MergeSettingValues expects it as a JsonElement.
                    newGroup.Items.Add(new ApplicationSettingItemDto()
                    {
                        Title = attribute.Alias ?? prop.Name,
                        PropertyName = prop.Name,
                        Value = value,
                        ValueType = valueType,
                        ValueUnit = valueUnitAttribute?.Unit,
                        MinValue = valueRangeAttribute?.MinValue,
                        MaxValue = valueRangeAttribute?.MaxValue,
                        ValueMask = valueMaskAttribute?.Mask,
                        Validation = attribute.Validation,
                        Hint = valueHintAttribute?.Hint,
                        Options = options?.ToArray(),
                        Visibility = valueVisibilityAttribute is null ? null : new ApplicationSettingVisibilityDto()
                        {
                            ReferenceSectionName = valueVisibilityAttribute.SectionName,
                            ReferencePropertyName = valueVisibilityAttribute.PropertyName,
                            ReferencePropertyValue = valueVisibilityAttribute.PropertyValue.ToString()
                        }
                    });
                }
            }

            // At the root newGroup is null, so nothing is added there; the top-level groups were
            // already appended by the recursive calls.
            if (skipThisGroup || newGroup == null)
                return;

            // Add the group if it contains any item or group
            if (newGroup.Items.Any() || newGroup.Groups.Any())
                groups.Add(newGroup);
        }

        /// <summary>
        /// Walks the DTO tree alongside the object graph by GroupName and PropertyName, setting
        /// values in place. The names must match real properties, as they do when the DTOs come
        /// from ReadSettingGroups. restartRequired is only ever set to true, so the caller starts
        /// it at false.
        /// </summary>
        public static void MergeSettingValues(object target, List<ApplicationSettingGroupDto> settingGroups, ref bool restartRequired)
        {
            Type type = target.GetType();

            foreach(var group in settingGroups)
            {
                var prop = type.GetProperty(group.GroupName);
                var obj = prop.GetValue(target);
                var groupType = obj.GetType();
                
                foreach(var item in group.Items)
                {

                    var objProp = groupType.GetProperty(item.PropertyName);
                    var attribute = objProp.GetCustomAttribute<AppSettingAttribute>();

                    // The cast requires the item value to be a System.Text.Json JsonElement, as
                    // produced when a request body is deserialized; any other runtime type throws
                    // here.
                    var jsonElement = (JsonElement)item.Value;
                    var value = jsonElement.CastValue(item.ValueType);

                    if (attribute is not null && attribute.ChangeRequiresRestart)
                    {
                        var originalValue = objProp.GetValue(obj);
                        
                        // An enum property arrives from the client as an int, so the two are
                        // compared numerically. For example, a stored member with value 3 against
                        // an incoming 3 does not require a restart.
                        if(originalValue is Enum && value is int)
                        {
                            if(Convert.ToInt32(originalValue) != (int)value)
                            {
                                restartRequired = true;
                            }
                        }
                        else
                        {
                            // object.Equals handles null and boxed values, so a change between
                            // null and a value also counts.
                            if (!Equals(originalValue, value))
                            {
                                restartRequired = true;
                            }
                        }
                    }

                    // The value is set whether or not a restart is needed; the flag only reports
                    // the change.
                    objProp.SetValue(obj, value);
                }

                // Subgroups map to nested properties of the current section object, so the
                // recursion uses obj as the new target.
                if(group.Groups.Any() == true)
                {
                    MergeSettingValues(obj, group.Groups, ref restartRequired);
                }
            }
        }

        /// <summary>
        /// Reads straight from disk rather than from the built configuration. A missing file yields
        /// the defaults, and properties absent from the file keep their AppSettings defaults.
        /// </summary>
        public static AppSettings GetAppSettings()
        {
            var path = EnvironmentHelper.DataPath;
            var appsettingsPath = Path.Combine(path, SETTINGS_MAIN_FILE);
            if (!File.Exists(appsettingsPath))
            {
                return new AppSettings();
            }
            return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(appsettingsPath));
        }

        /// <summary>
        /// Each call rereads the file, so the DTO reflects edits saved since the last call.
        /// </summary>
        public static ApplicationSettingsDto GetAppSettingsDto(LorviRio.MgmtTool.Api.Services.Licensing.LicenseType licenseType)
        {
            var dto = new ApplicationSettingsDto();

            ReadSettingGroups(GetAppSettings(), dto.Groups, licenseType: licenseType);

            return dto;
        }

        /// <summary>
        /// Serializes the whole object, so the written file holds exactly the properties of the
        /// AppSettings model.
        /// </summary>
        public static bool SetAppSettings(AppSettings appSettings, ISimpleLogger logger)
        {
            var json = JObject.FromObject(appSettings);

            var path = EnvironmentHelper.DataPath;
            var appsettingsPath = Path.Combine(path, SETTINGS_MAIN_FILE);
            return TryWriteSettingsJson(appsettingsPath, json, logger);
        }

        /// <summary>
        /// Targets the main settings file in the data directory.
        /// </summary>
        public static void UpdateAppsettings<T>(string key, T value)
        {
            UpdateAppsettings<T>(
                Path.Combine(EnvironmentHelper.DataPath, SETTINGS_MAIN_FILE),
                key,
                value);
        }

        public static void UpdateAppsettings<T>(string path, string key, T value)
        {
            // Path.Combine returns path unchanged when it is rooted, so the absolute path from the
            // other overload ignores AppContext.BaseDirectory.
            string filePath = Path.Combine(AppContext.BaseDirectory, path);
            string json = File.ReadAllText(filePath);
            dynamic jsonObj = JsonConvert.DeserializeObject(json);

            // Keys use the form "Section:Key" and only one level is supported: "A:B" sets
            // jsonObj["A"]["B"], and "A" alone replaces the top-level property A.
            var sectionPath = key.Split(":")[0];

            if (!string.IsNullOrEmpty(sectionPath) && key.Contains(":"))
            {
                var keyPath = key.Split(":")[1];
                jsonObj[sectionPath][keyPath] = value;
            }
            else
            {
                jsonObj[sectionPath] = value;
            }

            // The file is rewritten in full, indented, and not through TryWriteSettingsJson, so
            // the free-space check does not apply here.
            string output = JsonConvert.SerializeObject(jsonObj, Formatting.Indented);
            File.WriteAllText(filePath, output);
        }

        /// <summary>
        /// Must run before the configuration is built. The order matters: the merge comes first so
        /// stored secrets survive AssertRandomKeys, migrations overwrite merged defaults, and
        /// dynamic defaults run last on the final values.
        /// </summary>
        public static void ConfigureConfigs(IConfigurationBuilder configurationBuilder, ISimpleLogger logger)
        {
            string dataPath = EnvironmentHelper.DataPath;
            logger.LogDebug("AppSettings are located in <" + dataPath + ">");
            // Creates the data directory on first start so the later reads, writes and Serilog
            // files have a place to live.
            Directory.CreateDirectory(dataPath);

            var appsettingsPath = Path.Combine(dataPath, SETTINGS_MAIN_FILE);
            JObject previousAppSettings = null;

            if (File.Exists(appsettingsPath))
            {
                previousAppSettings = JObject.Parse(File.ReadAllText(appsettingsPath));
            }

            var defaultAppSettings = new AppSettings();

            var json = JObject.FromObject(defaultAppSettings);

            MergeConfigFiles(dataPath, appsettingsPath, json, logger);

            AssertRandomKeys(json);

            ApplySettingMigrations(previousAppSettings, json, logger);

            UseDynamicDefaultValues(json, logger);


            // Compares serialized text. On a first start previousAppSettings is null, so the
            // result is true and the file is written.
            var isChanged = previousAppSettings?.ToString() != json.ToString();
            var success = false;
            if (isChanged)
            {
                success = TryWriteSettingsJson(appsettingsPath, json, logger);
            }

            // The override files are deleted only once their content is safely in the main file,
            // either because nothing changed or because the write succeeded. After a failed write
            // they are kept for the next start. The pattern does not match appsettings.json
            // itself.
            if (!isChanged || success)
            {
                var files = Directory.GetFiles(dataPath, "appsettings.*.json");
                foreach (var file in files)
                {
                    File.Delete(file);
                }
            }

            // Sources added later override earlier ones. The main file is required, the Serilog
            // files follow it, and the machine-specific Serilog file is optional.
            configurationBuilder.SetBasePath(dataPath);
            AddJsonFile(configurationBuilder, appsettingsPath, false);

            AddSerilogJsonFile(configurationBuilder, Path.Combine(dataPath, "serilog.default.json"), true);
            AddSerilogJsonFile(configurationBuilder, Path.Combine(dataPath, "serilog.json"), false);
            AddJsonFile(configurationBuilder, Path.Combine(dataPath, $"serilog.{Environment.MachineName}.json"), true);

        }

        /// <summary>
        /// The replacement count is written into the file, so later starts read the concrete
        /// processor count rather than the negative marker. For example, -2 on an 8-core machine
        /// becomes 8, while -1 and higher are left unchanged.
        /// </summary>
        private static void UseDynamicDefaultValues(JObject newSettings, ISimpleLogger logger)
        {
            // MaxConcurrentHashValidations below -1 means to use the number of processors
            var maxConcurrentTasksToken = ((JToken)newSettings).SelectToken($"{nameof(AppSettings.DeviceManagement)}.ManagementHub.{nameof(ManagementHubConfig.MaxConcurrentHashValidations)}");
            if(maxConcurrentTasksToken is not null)
            {
                var maxConcurrentTasks = maxConcurrentTasksToken.Value<int>();
                if(maxConcurrentTasks < -1)
                {
                    newSettings[nameof(AppSettings.DeviceManagement)]["ManagementHub"][nameof(ManagementHubConfig.MaxConcurrentHashValidations)] = Environment.ProcessorCount;
                    logger.LogInformation($"Use amount of CPUs ({Environment.ProcessorCount}) as {nameof(ManagementHubConfig.MaxConcurrentHashValidations)}");
                }
            }
        }

        /// <summary>
        /// With isDefault true the file is regenerated from resources on every start; otherwise it
        /// is only created when missing. Backslashes become forward slashes and doubled slashes
        /// collapse, so C:\data\ becomes C:/data/ in {DataPath}.
        /// </summary>
        private static void AddSerilogJsonFile(IConfigurationBuilder builder, string path, bool isDefault = false)
        {
            if (!File.Exists(path) || isDefault)
            {
                var content = Properties.Resources.SerilogDefault;
                var dataPath = EnvironmentHelper.DataPath.Replace("\\", "/").Replace("//", "/");
                content = content.Replace("{DataPath}", dataPath);
                File.WriteAllText(path, content);
            }

            AddJsonFile(builder, path, false);
        }

        /// <summary>
        /// Later merges win for the keys they contain. The existing main file goes last, so its
        /// stored values override the environment, platform and machine files.
        /// </summary>
        private static void MergeConfigFiles(string path, string mainConfigPath, JObject main, ISimpleLogger logger)
        {
            Merge(main, Path.Combine(path, $"appsettings.{EnvironmentHelper.Environment}.json"), logger);
            Merge(main, Path.Combine(path, $"appsettings.{EnvironmentHelper.Platform}.json"), logger);
            Merge(main, Path.Combine(path, $"appsettings.{EnvironmentHelper.Platform}.{EnvironmentHelper.Environment}.json"), logger);
            Merge(main, Path.Combine(path, $"appsettings.dev-{Environment.MachineName}.json"), logger);
            Merge(main, Path.Combine(path, $"appsettings.e2e-{Environment.MachineName}.json"), logger);
            Merge(main, mainConfigPath, logger);
        }

        /// <summary>
        /// A missing file is silently skipped. JObject.Merge ignores null values in the merged
        /// content by default, and Union combines arrays while dropping duplicates, so a file can
        /// add array entries but cannot remove ones that are already present.
        /// </summary>
        private static void Merge(JObject main, string cFile, ISimpleLogger logger)
        {
            if (File.Exists(cFile))
            {
                logger.LogInformation("Merge <" + cFile + "> into settings");
                var settings = new JsonSerializerSettings
                {
                    MissingMemberHandling = MissingMemberHandling.Ignore
                };

                var model = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(cFile), settings);
                var dev = JObject.FromObject(model);
                // Idea is to parse the json twice in order to exclude not defined properties and manually setted null values
                var devInput = JObject.Parse(File.ReadAllText(cFile));
                main.Merge(dev, new JsonMergeSettings
                {
                    MergeArrayHandling = MergeArrayHandling.Union
                });
                if (devInput != null)
                {
                    main.Merge(devInput, new JsonMergeSettings
                    {
                        MergeArrayHandling = MergeArrayHandling.Union
                    });
                }
            }
        }

        /// <summary>
        /// reloadOnChange lets the built configuration pick up later writes to these files, such as
        /// those from SetAppSettings, without a restart.
        /// </summary>
        private static void AddJsonFile(IConfigurationBuilder configurationBuilder, string path, bool optional)
        {
            configurationBuilder.AddJsonFile(path: path, optional: optional, reloadOnChange: true);
        }
    }
}
