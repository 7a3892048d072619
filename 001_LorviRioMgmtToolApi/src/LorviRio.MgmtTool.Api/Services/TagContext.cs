/*
 * Byte-sized enum for the context of a tag: Default or WebUi.
 */
namespace LorviRio.MgmtTool.Api.Services;

public enum TagContext : byte
{
    Default,
    WebUi,
}
