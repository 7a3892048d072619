/*
 * Declares directory-based user handling: roles from a directory search result, a password check
 * for an ApplicationUser, and async registration that can yield null.
 */
using LorviRio.MgmtTool.Api.Services.AD.Models;
using LorviRio.MgmtTool.Dal.Enums;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.AD;

public interface IAdAuthService
{
    List<ApplicationRole> TryGetRolesBasedOnAd(SearchUserResult adUser);
    bool TryLogin(ApplicationUser user, string password);
    Task<ApplicationUser?> TryRegisterAsync(string userName, string password);
}
