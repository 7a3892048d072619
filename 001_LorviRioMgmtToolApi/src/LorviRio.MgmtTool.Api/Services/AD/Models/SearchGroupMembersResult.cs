/*
 * Holds a directory group lookup result, used to keep role identifiers current.
 */
namespace LorviRio.MgmtTool.Api.Services.AD.Models;

public class SearchGroupMembersResult
{
    public List<string>? Members { get; set; }

    public string DistinguishedName { get; set; }

    public Guid ObjectGuid { get; set; }
}
