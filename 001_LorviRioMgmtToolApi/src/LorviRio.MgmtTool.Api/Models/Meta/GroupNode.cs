/*
 * Defines a bool-returning callback over a SettingsGroup and the kinds of settings file.
 */
using LorviRio.MgmtTool.Dal.Enums;

namespace LorviRio.MgmtTool.Api.Models.Meta;

public delegate bool GroupNodeTraversed(SettingsGroup group);

public enum SettingsFileType
{
    None,
    XmlSettings,
    JsonSettings,
    Text,
    Certificate,
    Image,
    LanguageFile,
}
