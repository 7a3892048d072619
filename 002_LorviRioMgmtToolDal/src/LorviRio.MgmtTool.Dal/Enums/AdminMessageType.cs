namespace LorviRio.MgmtTool.Dal.Enums;

public enum AdminMessageType
{
    /// <summary>
    /// Identifies a message that contains a URL
    /// </summary>
    Url,
    /// <summary>
    /// Identifies a message that contains a text string. 
    /// The desired text string must fit into a single line (no CRLF, no tabs and no page breaks, not longer than 2048 characters)
    /// </summary>
    Text,
    /// <summary>
    /// Static shares value 1 with Text; Url (0) is the default.
    /// </summary>
    Static = Text
}
