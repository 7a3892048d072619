namespace LorviRio.MgmtTool.Shared.Const;

public static class SettingsConst
{
	/// <summary>
	/// File in a PF4/PF5 settings archive that describes the settings files, groups and settings of the archive
	/// </summary>
	public const string DESCRIPTIVE_META_FILE = "data/settings/metadata.json";

	/// <summary>
	/// Files of an exported settings template (tar): the template's description and its raw (encrypted) content
	/// </summary>
	public const string EXPORT_META_FILE = "template-meta.json";
	public const string EXPORT_TEMPLATE_FILE = "template-content.enc";
}
