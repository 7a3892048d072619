/*
 * Declares directory queries and logins: group member search by distinguished name or Guid, user
 * search by name, Guid or UPN with nullable results, a password login and a system login.
 */
using LorviRio.MgmtTool.Api.Services.AD.Models;

namespace LorviRio.MgmtTool.Api.Services.AD;

public interface IAdService
{
    #region Search
    public SearchGroupMembersResult SearchGroup(string distinguishedName);
    public SearchGroupMembersResult SearchGroup(Guid objectGuid);
    public SearchUserResult? SearchUser(string username);
    public SearchUserResult? SearchUser(Guid objectGuid);
    public SearchUserResult? SearchUserByUPN(string upn);
    #endregion
    bool TryLogin(string username, string password);
    bool TrySystemLogin();
}
