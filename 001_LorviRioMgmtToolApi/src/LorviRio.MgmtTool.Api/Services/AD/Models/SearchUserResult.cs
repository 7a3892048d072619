namespace LorviRio.MgmtTool.Api.Services.AD.Models;

/// <summary>
/// Only the directory identifiers have public setters; account fields are settable only inside this
/// assembly.
/// </summary>
public class SearchUserResult
{
    public string DistinguishedName { get; set; }

    public Guid ObjectGuid { get; set; }

    /// <summary>
    /// May be null, not just empty.
    /// </summary>
    public List<string>? MemberOf { get; set; }

    /// <summary>
    /// Enumerates which properties will be enabled/disabled on the account. Numbers added together give the final value.
    /// like enabled: NormalAccount | DontExpirePassword = 0x200 | 0x10000 = 66048
    /// </summary>
    public int UserAccountControl { get; internal set; }

    /// <summary>
    /// The SAMAccountName attribute contains a user's "logon name", the name that they type to log into the Windows desktop.
    /// </summary>
    public string SamAccountName { get; internal set; }
    
    public string UserName { get; internal set; }
    
    public string Email { get; internal set; }
}
