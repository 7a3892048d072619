using System.Text;
using Newtonsoft.Json;
using LorviRio.MgmtTool.Dal.Models;
using LorviRio.MgmtTool.Shared.Const;

namespace LorviRio.MgmtTool.Api.Models.Meta;

/// <summary>
/// A descriptive (PF4/PF5) settings archive: its files, its metadata and the setting values read from its settings files
/// </summary>
public class SettingsArchive
{
    /// <summary>
    /// Parts of group names whose settings can cut the device off the network
    /// </summary>
    private static readonly string[] FALLBACK_GROUPS = { "network", "lan1", "lan2", "wlan", "wifi", "wireless", "mobile", "ethernet", "security", "https", "certificate" };

    public SettingsMetadata Metadata { get; set; }

    public List<SettingsArchiveFile> Files { get; } = new();

    public List<SettingsArchiveValue> Values { get; } = new();

    /// <summary>
    /// Adds a value read from the given settings file. Values the metadata does not describe are skipped.
    /// </summary>
    public void AddSettingsValue(SettingsMetadataFile file, string key, string value)
    {
        AddSettingsValue(file.Path, key, value);
    }

    private void AddSettingsValue(string source, string key, string value)
    {
        var definition = Metadata.GetDefinitions().FirstOrDefault(x => x.Source == source && x.Key == key);
        if (definition != null)
        {
            Values.Add(new SettingsArchiveValue { Source = source, Key = key, Value = value, Definition = definition });
        }
    }

    public void RemoveSetting(SettingsArchiveValue value)
    {
        Values.Remove(value);
    }

    /// <summary>
    /// Reads the language file of the given language (group name -> text), or null if the archive has none
    /// </summary>
    public Dictionary<string, string> GetLanguageFile(string language)
    {
        var meta = Metadata.Files.FirstOrDefault(x => x.Type == SettingsFileType.LanguageFile &&
                                                      System.IO.Path.GetFileNameWithoutExtension(x.Path) == language);
        var file = Files.FirstOrDefault(x => x.Name == meta?.Path);
        return file == null ? null : JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(file.Content));
    }

    /// <summary>
    /// Takes over the values of the template and its files other than settings, language and meta files
    /// </summary>
    public void MergeIntoFrom(SettingsArchive template)
    {
        foreach (var value in template.Values)
        {
            var own = Values.FirstOrDefault(x => x.Source == value.Source && x.Key == value.Key);
            if (own != null)
            {
                own.Value = value.Value;
            }
            else
            {
                AddSettingsValue(value.Source, value.Key, value.Value);
            }
        }

        foreach (var file in template.Files)
        {
            var type = Metadata.Files.FirstOrDefault(x => x.Path == file.Name)?.Type;
            if (file.Name == SettingsConst.DESCRIPTIVE_META_FILE ||
                type is SettingsFileType.XmlSettings or SettingsFileType.JsonSettings or SettingsFileType.LanguageFile)
            {
                continue;
            }

            Files.RemoveAll(x => x.Name == file.Name);
            Files.Add(file);
        }
    }

    /// <summary>
    /// True if the values change settings which can cut the device off the network, so the device should restore with rollback
    /// </summary>
    public bool ShouldUseFallback(Device device)
    {
        return Values.Any(x =>
        {
            for (var group = x.Definition?.Parent; group != null; group = group.Parent)
            {
                if (group.Name != null && FALLBACK_GROUPS.Any(name => group.Name.Contains(name, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }

            return false;
        });
    }
}
