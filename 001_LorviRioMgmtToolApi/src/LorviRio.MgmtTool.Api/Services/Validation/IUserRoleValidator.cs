using System.Security.Claims;
using LorviRio.MgmtTool.Api.Dto;

namespace LorviRio.MgmtTool.Api.Services.Validation;

/// <summary>
/// Validates actions of the current user when the update user or role
/// These validations also include the UI to backend mapping specified in <see cref="IUserRolePermissionMap"/>
/// </summary>
public interface IUserRoleValidator
{
    /// <summary>
    /// Both checks take the acting user's principal, so the outcome depends on who makes the
    /// change.
    /// </summary>
    Task<bool> ValidateUserUpdate(Guid userId, UserDto dto, ClaimsPrincipal userPrincipal);
    Task<bool> ValidateRoleUpdate(Guid roleId, RoleDto dto, ClaimsPrincipal userPrincipal);
}
