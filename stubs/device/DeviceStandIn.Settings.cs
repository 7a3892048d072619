// Stand-in for a RallaRen device: settings backup and restore, feature packs. See DeviceStandIn.cs.
// The device keeps its settings as the archive it hands out on a backup (State.Settings), in the format the program reads:
// AES-256-CBC (PKCS7) under the key the program uses for EncryptionTarget.Customer (State.SettingsKey, hex; the tests take
// it from the program), the 16-byte IV first, of a gzip-compressed tar. Its files:
// - CB: data/settings/settings.xml (<lorvirio version="V1.0"><menusettings><key>value</key>...), and the json files
//   data/settings/extra/frontendSettings and customUiSettings ({"Settings":{...}}, a key "a/b" is a nested object);
// - PF4/PF5 (VZ2): data/settings/metadata.json ({files:[{path,type}], rootGroup:{name, groups, settings:[{key, source, ignore}]}}),
//   the xml settings file it names and the language file data/settings/lang/en.json (group name -> text).
// Without an archive of its own the device makes its factory settings (values from its name) at the first backup.
// Backup: GET 0xCD01 (PF4/PF5 0x4023) [type] -> [0, archive]. Restore: SET 0xCD02 (PF4/PF5 0x4024) [action, archive], for
// CBSystemRestoreAction.RestoreWithRollback followed by the program's IP (4) and port (2): the device unpacks the archive
// (an archive it can't read is refused InvalidParameter), keeps it and reboots.
// VZ1 (PF1): GET 206 -> its settings file (the program keeps it unread; here "key=value" lines); SET 206 [file]: kept, reboot.
// Feature packs: GET 0xCB7F [request id] -> [request id, CBFeaturePack (4, big-endian)].
using System.Buffers.Binary;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.StandIns;

public partial class DeviceState
{
	/// <summary>
	/// The settings key (hex): the program's key of EncryptionTarget.Customer
	/// </summary>
	public string SettingsKey { get; set; }
}

public partial class DeviceStandInOptions
{
	/// <summary>
	/// --SettingsKey: the program's settings key (hex), for a device run as a program
	/// </summary>
	public string SettingsKey { get; set; }
}

public partial class DeviceStandIn
{
	private const string SettingsXml = "data/settings/settings.xml";
	private const string MetaFile = "data/settings/metadata.json";

	[Feature]
	private void RegisterSettings()
	{
		State.SettingsKey ??= Options.SettingsKey;
		Value(Cmd.CB_SystemSettingsBackup, () => [0, .. GetSettings()]);
		Value(Cmd.VZ2_WPC_SYSTEM_BACKUP, () => [0, .. GetSettings()]);
		On(Cmd.CB_SystemSettingsRestore, RestoreSettings);
		On(Cmd.VZ2_WPC_SYSTEM_RESTORE, RestoreSettings);
		On(Cmd.VZ_SystemSettingsBackupAndRestore, (session, cmd) =>
		{
			if (!cmd.IsSetCommand)
				return Reply(cmd, GetSettings());
			State.Settings = cmd.Param;
			AddLog("settings restored");
			session.AfterReply = RebootAsync;
			return Ack(cmd);
		});
	}

	/// <summary>
	/// GET feature packs: [id] -> [id, feature packs as 4 bytes big-endian]
	/// </summary>
	private RallaRenCommand FeaturePacksReply(RallaRenCommand cmd)
	{
		var reply = new byte[5];
		reply[0] = cmd.Param?.FirstOrDefault() ?? 0;
		BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(1), State.FeaturePacks);
		return Reply(cmd, reply);
	}

	/// <summary>
	/// The settings archive the device hands out on a backup
	/// </summary>
	public byte[] GetSettings()
	{
		if (State.Settings.Length == 0)
			State.Settings = Options.Type == DeviceFamily.VZ1 ? Encoding.UTF8.GetBytes($"description={State.Name}\nserial={State.Serial}\n") : PackSettings(FactorySettings());
		return State.Settings;
	}

	/// <summary>
	/// The files of the device's settings archive (name -> text)
	/// </summary>
	public Dictionary<string, string> ReadSettings() => UnpackSettings(GetSettings());

	private RallaRenCommand RestoreSettings(Session session, RallaRenCommand cmd)
	{
		var archive = cmd.Param.AsSpan(1, cmd.Param.Length - 1 - (cmd.Param[0] == (byte)CBSystemRestoreAction.RestoreWithRollback ? 6 : 0)).ToArray();
		Dictionary<string, string> files;
		try { files = UnpackSettings(archive); }
		catch (Exception) { return Error(cmd, RallaRenErrors.InvalidParameter); } // not an archive of this device's key
		State.Settings = archive;
		AddLog($"settings restored ({cmd.Param[0]}): {string.Join(", ", files.Keys)}");
		session.AfterReply = RebootAsync;
		return Ack(cmd);
	}

	private Dictionary<string, string> FactorySettings()
	{
		static string Xml(params (string Key, string Value)[] values) =>
			"<?xml version=\"1.0\" encoding=\"utf-8\"?><lorvirio version=\"V1.0\"><menusettings>" +
			string.Concat(values.Select(v => $"<{v.Key}>{v.Value}</{v.Key}>")) + "</menusettings></lorvirio>";
		if (Options.Type == DeviceFamily.CB)
			return new()
			{
				[SettingsXml] = Xml(("zoom_master_switch", "1"), ("zoom_name", State.Name), ("wvsolution_mdns_service", "1"), ("eddystone_discovery", "0"), ("stream_input0_name", State.Name)),
				["data/settings/extra/frontendSettings"] = JsonSerializer.Serialize(new { Settings = new { splashScreenCustomTitle = State.Name, statusBarSettings = new { ssid = true } } }),
				["data/settings/extra/customUiSettings"] = JsonSerializer.Serialize(new { Settings = new { uiScalingSize = 100 } }),
			};
		object Setting(string key, bool ignore = false) => new { key, source = SettingsXml, ignore };
		return new()
		{
			[MetaFile] = JsonSerializer.Serialize(new
			{
				files = new[] { new { path = SettingsXml, type = "XmlSettings" }, new { path = "data/settings/lang/en.json", type = "LanguageFile" } },
				rootGroup = new
				{
					name = "root",
					groups = new object[]
					{
						new { name = "general", groups = Array.Empty<object>(), settings = new[] { Setting("deviceName"), Setting("serialNumber", true) } },
						new { name = "audio", groups = Array.Empty<object>(), settings = new[] { Setting("volume") } },
						new { name = "network", groups = new[] { new { name = "lan1", settings = new[] { Setting("lan1Dhcp") } } }, settings = Array.Empty<object>() },
						new { name = "unused", groups = Array.Empty<object>(), settings = Array.Empty<object>() },
					}
				}
			}),
			[SettingsXml] = Xml(("deviceName", State.Name), ("serialNumber", State.Serial), ("volume", "50"), ("lan1Dhcp", "1")),
			["data/settings/lang/en.json"] = JsonSerializer.Serialize(new { general = "General", audio = "Audio", network = "Network", lan1 = "LAN 1" }),
		};
	}

	private byte[] PackSettings(Dictionary<string, string> files)
	{
		using var tar = new MemoryStream();
		using (var gzip = new GZipStream(tar, CompressionLevel.Fastest, true))
		using (var writer = new TarWriter(gzip, TarEntryFormat.Ustar))
			foreach (var (name, text) in files)
				writer.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
		using var aes = Aes.Create();
		aes.Key = Convert.FromHexString(State.SettingsKey);
		return [.. aes.IV, .. aes.EncryptCbc(tar.ToArray(), aes.IV)];
	}

	private Dictionary<string, string> UnpackSettings(byte[] archive)
	{
		using var aes = Aes.Create();
		aes.Key = Convert.FromHexString(State.SettingsKey);
		using var gzip = new GZipStream(new MemoryStream(aes.DecryptCbc(archive.AsSpan(16), archive.AsSpan(0, 16))), CompressionMode.Decompress);
		using var reader = new TarReader(gzip);
		var files = new Dictionary<string, string>();
		while (reader.GetNextEntry() is { } entry)
			if (entry.DataStream != null)
				files[entry.Name] = new StreamReader(entry.DataStream).ReadToEnd();
		return files;
	}
}
